/*
 * Holds client metadata read from a client ID metadata document. Only ClientId and RedirectUris
 * must be supplied, and the other fields stay null when they are absent.
 */
using System.Collections.Generic;

namespace Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.Authentication.EmbeddedAuthServer;

/// <summary>
/// OAuth 2.0 client metadata fetched from a client ID metadata document.
/// </summary>
internal sealed class ResolvedClientMetadata
{
    public required string ClientId { get; init; }
    public string? ClientName { get; init; }
    public required List<string> RedirectUris { get; init; }
    public List<string>? GrantTypes { get; init; }
    public List<string>? ResponseTypes { get; init; }
    public string? TokenEndpointAuthMethod { get; init; }
    public string? ClientUri { get; init; }
    public string? LogoUri { get; init; }
}
