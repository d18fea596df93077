/*
 * Stores one refresh-token session, found by the hash of the raw token. It ties the client,
 * issuer, user and encrypted upstream refresh token together until ExpiresAt.
 */
namespace Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.Authentication.EmbeddedAuthServer;

internal sealed class RefreshTokenEntry
{
    public string SessionId { get; set; } = null!;

    /// <summary>
    /// Hex-encoded SHA256 hash of the raw refresh token.
    /// Used as the lookup key — the raw token is never stored.
    /// </summary>
    public string TokenHash { get; set; } = null!;

    public string ClientId { get; set; } = null!;
    public string Issuer { get; set; } = null!;
    public DateTime ExpiresAt { get; set; }
    public string EncryptedUpstreamRefreshToken { get; set; } = null!;

    /// <summary>
    /// Client name captured at consent time (e.g. "Cursor", "Claude Desktop").
    /// May be null for pre-registered clients that did not supply a name.
    /// </summary>
    public string? ClientName { get; set; }

    public string SubjectId { get; set; } = null!;
    public string Username { get; set; } = null!;

    /// <summary>
    /// Defaults to the UTC time the entry object is constructed, unless a caller sets it
    /// explicitly.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
