/*
 * Turns an AuthorizationState into an opaque string for the OAuth state parameter, and back again.
 * Creation stamps a fresh nonce, serializes the object to JSON, protects it with ASP.NET Core Data
 * Protection with a five-minute lifetime, and Base64-encodes the result. Verification reverses
 * these steps and returns null on any decoding or unprotect failure, such as bad Base64, altered
 * bytes, expiry or a different key ring. A state can only be verified where the same key ring and
 * purpose string are available.
 */
using Microsoft.AspNetCore.DataProtection;
using System.Text.Json;

namespace Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.Authentication.EmbeddedAuthServer.Internal;

/// <summary>
/// Protects authorization state through an encrypt-then-verify scheme using
/// <see cref="ITimeLimitedDataProtector"/>. Implements RFC 9207 mix-up attack
/// mitigation by embedding a nonce and expiration in the encrypted state.
/// </summary>
internal sealed class HmacStateService
{
    /// <summary>5 minutes — authorization codes are only valid for 10 minutes (§4.1.2).</summary>
    private static readonly TimeSpan StateTtl = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Bound to the purpose string below; changing that string makes every outstanding state
    /// unreadable.
    /// </summary>
    private readonly ITimeLimitedDataProtector _protector;

    public HmacStateService(IDataProtectionProvider dataProtectionProvider)
    {
        _protector = dataProtectionProvider
            .CreateProtector("EmbeddedAuthServer.OAuthState")
            .ToTimeLimitedDataProtector();
    }

    public Task<string> CreateStateAsync(AuthorizationState state, CancellationToken cancellationToken = default)
    {
        // Overwrites the Nonce on the caller's own object with 32 hex characters, so two states
        // built from identical input still differ.
        state.Nonce = Guid.NewGuid().ToString("N");

        var json = JsonSerializer.SerializeToUtf8Bytes(state);
        // The expiry is embedded in the protected payload, and Unprotect rejects it after StateTtl
        // has passed.
        var protectedBytes = _protector.Protect(json, StateTtl);
        // Standard Base64 can contain '+', '/' and '=', so the value must be URL-encoded when
        // placed in a query string.
        return Task.FromResult(Convert.ToBase64String(protectedBytes));
    }

    public Task<AuthorizationState?> VerifyStateAsync(
        string encryptedState, CancellationToken cancellationToken = default)
    {
        byte[] unprotectedBytes;
        try
        {
            var encrypted = Convert.FromBase64String(encryptedState);
            // Unprotect throws if invalid signature or expired
            unprotectedBytes = _protector.Unprotect(encrypted);
        }
        catch
        {
            // Every failure maps to null, so callers cannot tell an expired state from an altered
            // one.
            return Task.FromResult<AuthorizationState?>(null);
        }

        // Reached only when the payload passed unprotection under this purpose, with its embedded
        // expiry not yet reached.
        var state = JsonSerializer.Deserialize<AuthorizationState>(unprotectedBytes);
        return Task.FromResult(state);
    }
}

/// <summary>
/// State carried through the OAuth authorize → callback round-trip,
/// encrypted into the <c>state</c> parameter sent to Optimizely Identity.
/// </summary>
internal sealed class AuthorizationState
{
    /// <summary>
    /// null! only silences the nullability checks; JSON that lacks these properties still
    /// deserializes, leaving them null.
    /// </summary>
    public string ClientId { get; set; } = null!;
    public string RedirectUri { get; set; } = null!;
    public string CodeChallenge { get; set; } = null!;
    /// <summary>
    /// The S256 default also applies when deserialized JSON omits this property.
    /// </summary>
    public string CodeChallengeMethod { get; set; } = "S256";
    public string? OriginalState { get; set; }
    public string? TalroRiaCodeVerifier { get; set; }

    /// <summary>32 hex characters of random data ensuring uniqueness per authorization attempt.</summary>
    public string Nonce { get; set; } = null!;

    /// <summary>
    /// DCR client name, persisted through the authorize → callback hop so the
    /// code-exchange path can write it onto the new session's row.
    /// </summary>
    public string? ClientName { get; set; }

    /// <summary>Client metadata document URL, for CIMD clients.</summary>
    public string? ClientUri { get; set; }

    /// <summary>
    /// True when the authorize request's <c>client_id</c> is a Client ID Metadata
    /// Document URL (SEP-991). CIMD clients have no DCR registration, so the
    /// token endpoint skips the registered-client client_id check.
    /// </summary>
    public bool IsCimdClient { get; set; }
}
