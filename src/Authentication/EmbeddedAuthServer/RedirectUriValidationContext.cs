namespace Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.Authentication.EmbeddedAuthServer;

/// <summary>
/// Context for a redirect URI validation decision.
/// </summary>
public class RedirectUriValidationContext
{
    /// <summary>
    /// The redirect URI requested in the authorization request.
    /// </summary>
    public required string RequestedUri { get; init; }

    /// <summary>
    /// The redirect URI previously registered for this client.
    /// </summary>
    public required string RegisteredUri { get; init; }

    /// <summary>
    /// The client ID making the authorization request.
    /// </summary>
    public required string ClientId { get; init; }

    /// <summary>
    /// The client name, if available.
    /// </summary>
    public string? ClientName { get; init; }

    /// <summary>
    /// Whether this is a loopback URI (localhost, 127.0.0.1, [::1]).
    /// </summary>
    public bool IsLoopback { get; init; }
}
