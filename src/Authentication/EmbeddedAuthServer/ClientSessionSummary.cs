/*
 * Per-client summary of sessions: how many exist for a client ID and when one was last active.
 */
namespace Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.Authentication.EmbeddedAuthServer;

internal sealed class ClientSessionSummary
{
    public string ClientId { get; set; } = null!;
    public string? ClientName { get; set; }
    public int SessionCount { get; set; }
    public DateTime LastActivity { get; set; }
}
