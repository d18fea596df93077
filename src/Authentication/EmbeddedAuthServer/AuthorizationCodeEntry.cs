/*
 * Record of one issued authorization code as stored. It holds the code's hash, the client and
 * redirect URI it is bound to, and the PKCE challenge, whose method defaults to S256. It also
 * holds the claims JSON, the issuer, UTC timestamps and an optional encrypted upstream refresh
 * token.
 */
using System.Security.Cryptography;

namespace Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.Authentication.EmbeddedAuthServer;

internal sealed class AuthorizationCodeEntry
{
    public required string CodeHash { get; set; }
    public required string ClientId { get; set; }
    public required string RedirectUri { get; set; }
    public required string CodeChallenge { get; set; }
    public string CodeChallengeMethod { get; set; } = "S256";
    public required string ClaimsJson { get; set; }
    public required string Issuer { get; set; }
    public DateTime ExpiresAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public string? EncryptedUpstreamRefreshToken { get; set; }

    public string? ClientName { get; set; }
}
