/*
 * Contract for storing authorization codes and refresh tokens, where each redeem call takes a hash
 * plus the client ID. Entries can be revoked one at a time, by session, by client or by user. The
 * store also provides paged session listings, per-client summaries and removal of expired entries.
 * All methods are asynchronous and take an optional cancellation token.
 */
namespace Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.Authentication.EmbeddedAuthServer;

internal interface IOAuthStateStore
{
  Task StoreAuthorizationCodeAsync(AuthorizationCodeEntry code, CancellationToken cancellationToken = default);
  Task<AuthorizationCodeEntry?> RedeemAuthorizationCodeAsync(string codeHash, string clientId, CancellationToken cancellationToken = default);
  Task StoreRefreshTokenAsync(RefreshTokenEntry token, CancellationToken cancellationToken = default);
  Task<RefreshTokenEntry?> RedeemRefreshTokenAsync(string tokenHash, string clientId, CancellationToken cancellationToken = default);
  Task<bool> RevokeRefreshTokenByClientAsync(string tokenHash, string clientId, CancellationToken cancellationToken = default);
  Task<bool> RevokeBySessionIdAsync(string sessionId, CancellationToken cancellationToken = default);
  Task RevokeClientTokensAsync(string clientId, CancellationToken cancellationToken = default);
  Task RevokeUserTokensAsync(string subjectId, CancellationToken cancellationToken = default);
  /// <summary>
  /// Returns one page of entries together with the total number of matches, which lets a caller
  /// build a range header.
  /// </summary>
  Task<(IReadOnlyList<RefreshTokenEntry> Entries, int Total)> ListSessionsPagedAsync(string? query, string? field, int skip, int take, CancellationToken cancellationToken = default);
  Task<IReadOnlyList<ClientSessionSummary>> ListClientSummariesAsync(CancellationToken cancellationToken = default);
  Task CleanupExpiredAsync(CancellationToken cancellationToken = default);
}
