using System.Collections.Generic;

namespace Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.Authentication.EmbeddedAuthServer;

/// <summary>
/// A statically configured OAuth client with fixed redirect URIs.
/// </summary>
public record PreRegisteredClient
{
    /// <summary>
    /// The OAuth client_id for this client.
    /// </summary>
    public required string ClientId { get; init; }

    /// <summary>
    /// Allowed redirect URIs for this client.
    /// Supports exact match and loopback port-flex.
    /// </summary>
    public required List<string> RedirectUris { get; init; }

    /// <summary>
    /// Optional client name displayed to users during consent.
    /// </summary>
    public string? ClientName { get; init; }
}
