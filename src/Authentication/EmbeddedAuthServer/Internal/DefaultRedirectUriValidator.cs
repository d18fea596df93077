/*
 * Decides whether a requested redirect URI matches the registered one. Exact ordinal string
 * equality passes at once. Otherwise both strings must parse as absolute URIs whose hosts are in
 * the loopback set, and then scheme, host, path and query must all match while the port may
 * differ. IsLoopbackUri exposes the same host test on its own.
 */
namespace Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.Authentication.EmbeddedAuthServer.Internal;

/// <summary>
/// Built-in redirect URI validator that enforces semantic matching for
/// loopback URIs with random ports (RFC 8252 Section 7.3) while requiring
/// exact match for all other URIs.
/// <para>
/// A loopback match succeeds when both URIs share the same scheme, host, and
/// path but differ in port. This allows MCP agents (VS, Claude Code) that use
/// random loopback ports to work with DCR clients that pre-registered
/// <c>http://localhost:8080/</c>.
/// </para>
/// </summary>
internal sealed class DefaultRedirectUriValidator : IRedirectUriValidator
{
    private static readonly HashSet<string> LoopbackHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "localhost",
        "127.0.0.1",
        "[::1]",
    };

    public bool IsValid(RedirectUriValidationContext context)
    {
        // Exact match — always valid
        if (string.Equals(context.RequestedUri, context.RegisteredUri, StringComparison.Ordinal))
            return true;

        // Loopback semantic match — RFC 8252 §7.3
        if (!Uri.TryCreate(context.RequestedUri, UriKind.Absolute, out var requested))
            return false;

        if (!Uri.TryCreate(context.RegisteredUri, UriKind.Absolute, out var registered))
            return false;

        // Both must be loopback
        if (!LoopbackHosts.Contains(requested.Host) || !LoopbackHosts.Contains(registered.Host))
            return false;

        // Scheme, host, and path must match — only the port may differ
        // Query must also match: AbsolutePath excludes the query, so it is
        // compared separately to prevent scope smuggling via query string.
        return string.Equals(requested.Scheme, registered.Scheme, StringComparison.OrdinalIgnoreCase)
            && string.Equals(requested.Host, registered.Host, StringComparison.OrdinalIgnoreCase)
            && string.Equals(requested.AbsolutePath, registered.AbsolutePath, StringComparison.Ordinal)
            && string.Equals(requested.Query, registered.Query, StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns false for anything that does not parse as an absolute URI.
    /// </summary>
    internal static bool IsLoopbackUri(string uri)
        => Uri.TryCreate(uri, UriKind.Absolute, out var parsed) && LoopbackHosts.Contains(parsed.Host);
}
