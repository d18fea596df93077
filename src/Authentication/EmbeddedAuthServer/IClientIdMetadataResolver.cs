/*
 * Contract for turning a client_id URL into ResolvedClientMetadata. Callers may pass a
 * cancellation token, and it defaults to none.
 */
namespace Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.Authentication.EmbeddedAuthServer;

/// <summary>
/// Resolves a CIMD client_id URL into client metadata by fetching the document from a backchannel HTTP GET.
/// </summary>
internal interface IClientIdMetadataResolver
{
  Task<ResolvedClientMetadata> ResolveAsync(string clientIdUrl, CancellationToken cancellationToken = default);
}
