namespace Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.Authentication.EmbeddedAuthServer;

/// <summary>
/// Context passed to the upstream auth client when exchanging an authorization code
/// for an identity result at the upstream IdP's token endpoint.
/// </summary>
public class UpstreamCodeExchangeContext
{
    /// <summary>
    /// The authorization code received from the upstream IdP callback.
    /// </summary>
    public string? Code { get; set; }

    /// <summary>
    /// The callback URI that was used in the authorization request (must match exactly at token endpoint).
    /// </summary>
    public string? CallbackUri { get; set; }

    /// <summary>
    /// PKCE code verifier corresponding to the code challenge used at authorization time.
    /// </summary>
    public string? CodeVerifier { get; set; }

    /// <summary>
    /// The MCP client ID that initiated this upstream authorization.
    /// </summary>
    public string? ClientId { get; set; }

    /// <summary>
    /// The human-readable name of the MCP client that initiated this upstream authorization.
    /// </summary>
    public string? ClientName { get; set; }
}

/// <summary>
/// Result of a successful upstream OIDC code exchange containing the authenticated identity.
/// </summary>
/// <param name="Principal">The user identity extracted from the upstream token response.</param>
/// <param name="UpstreamRefreshToken">The refresh token issued by the upstream IdP, if present.</param>
public record UpstreamIdentityResult(System.Security.Claims.ClaimsPrincipal Principal, string? UpstreamRefreshToken);
