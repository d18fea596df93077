/*
 * Creates signed JWT access tokens. Each token gets a fresh jti and a fixed "mcp:tools" scope,
 * plus the principal's claims except the registered time and identity claims and any incoming
 * "scope". Issuer, audience, issued-at and expiry come from the arguments and the current options.
 * The token is signed with credentials fetched on every call, and returned with its lifetime in
 * whole seconds.
 */
using Microsoft.Extensions.Options;
using System.Text.Json;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.Authentication.EmbeddedAuthServer.Internal;

/// <summary>
/// Mints JWTs for MCP access tokens using the configured signing credentials.
/// <para>
/// Optimizely claims (email, roles, groups) are copied from the TalroRiaToken
/// identity into the MCP access token. The <c>aud</c> claim is set to the
/// canonical MCP resource URL (RFC 8707), and identity claims like <c>iss</c>
/// are excluded from the copy.
/// </para>
/// </summary>
internal sealed class JwtMintingService
{
    /// <summary>
    /// These are set by the descriptor or added explicitly, so copies from the source principal are
    /// dropped; "sub" is not listed and passes through.
    /// </summary>
    private static readonly HashSet<string> ExcludedClaimTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "iss", "exp", "iat", "nbf", "aud", "jti",
    };

    private readonly SigningCredentialsProvider _signingCredentialsProvider;
    private readonly IOptionsMonitor<EmbeddedAuthServerOptions> _options;

    public JwtMintingService(SigningCredentialsProvider signingCredentialsProvider,
        IOptionsMonitor<EmbeddedAuthServerOptions> options)
    {
        _signingCredentialsProvider = signingCredentialsProvider;
        _options = options;
    }

    public Task<(string Token, int ExpiresInSeconds)> MintTokenAsync(
        string issuer,
        string audience,
        System.Security.Claims.ClaimsPrincipal principal,
        CancellationToken cancellationToken = default)
    {
        var signingCredentials = _signingCredentialsProvider.GetSigningCredentials();

        // Options are read on every call, so a changed AccessTokenLifetime applies from the next
        // token onward.
        var options = _options.CurrentValue;
        var lifetime = options.AccessTokenLifetime;

        var baseClaims = new List<System.Security.Claims.Claim>
        {
            new(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString()),
            new("scope", "mcp:tools"),
        };

        // Copy Optimizely claims from the source identity, excluding identity
        // claims that would conflict with the MCP token's own values.
        foreach (var claim in principal.Claims)
        {
            // "scope" is checked separately with exact, case-sensitive equality; only incoming
            // claims of exactly that type are dropped.
            if (!ExcludedClaimTypes.Contains(claim.Type) && claim.Type != "scope")
                baseClaims.Add(new System.Security.Claims.Claim(claim.Type, claim.Value));
        }

        // With a one-hour lifetime, exp falls about 3600 seconds after iat; each time is read from
        // its own DateTime.UtcNow call.
        var descriptor = new SecurityTokenDescriptor
        {
            Issuer = issuer,
            Audience = audience,
            Subject = new System.Security.Claims.ClaimsIdentity(baseClaims),
            Expires = DateTime.UtcNow.Add(lifetime),
            IssuedAt = DateTime.UtcNow,
            SigningCredentials = signingCredentials,
        };

        var handler = new JsonWebTokenHandler();
        var token = handler.CreateToken(descriptor);

        // The lifetime is truncated to whole seconds, so 90.9 seconds is reported as 90.
        return Task.FromResult((token, (int)lifetime.TotalSeconds));
    }
}
