namespace Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.Authentication.EmbeddedAuthServer;

/// <summary>
/// Context passed to the upstream auth client when the auth server needs to redirect the user
/// to the upstream IdP for authentication.
/// </summary>
public class UpstreamAuthorizeContext
{
    /// <summary>
    /// The URI that the upstream IdP must redirect back to after authentication.
    /// </summary>
    public string? CallbackUri { get; set; }

    /// <summary>
    /// Signed state stored as the <c>state</c> query parameter in the upstream authorization request.
    /// </summary>
    public string? SignedState { get; set; }

    /// <summary>
    /// PKCE code challenge (S256) for the upstream authorization request.
    /// </summary>
    public string? CodeChallenge { get; set; }

    /// <summary>
    /// PKCE code challenge method. Defaults to <c>S256</c>.
    /// </summary>
    public string CodeChallengeMethod { get; set; } = "S256";

    /// <summary>
    /// The MCP client ID that initiated this upstream authorization.
    /// </summary>
    public string? ClientId { get; set; }

    /// <summary>
    /// The human-readable name of the MCP client that initiated this upstream authorization.
    /// </summary>
    public string? ClientName { get; set; }
}
