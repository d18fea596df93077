/*
 * Data shapes for the admin REST store. One is a read-only session row for listings, and the two
 * request bodies name the client or user whose tokens are revoked in bulk.
 */
namespace Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.Admin;

internal sealed class SessionDto
{
  public string? SessionId { get; init; }
  public string? SubjectId { get; init; }
  public string? Username { get; init; }
  public string? ClientId { get; init; }
  public string? ClientName { get; init; }
  public DateTime CreatedAt { get; init; }
  public DateTime ExpiresAt { get; init; }
}

internal sealed class RevokeClientEntity
{
  public string? ClientId { get; set; }
}

internal sealed class RevokeUserEntity
{
  public string? SubjectId { get; set; }
}
