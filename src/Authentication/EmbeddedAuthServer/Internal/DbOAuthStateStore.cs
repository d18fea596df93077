/*
 * Stores one-time authorization codes and refresh-token sessions in two SQL tables through the
 * injected IDatabaseExecutor, one parameterised command per method. Each method does its database
 * work synchronously and returns an already-completed task. Writes and deletes run inside
 * ExecuteTransaction, while the two listing reads run through Execute. Codes and refresh tokens
 * are matched by hash plus client id, and SQL Server's DELETE ... OUTPUT clause removes and
 * returns the row in one statement, so each value can be redeemed only once. Redemption and
 * listings ignore rows whose ExpiresAt is not after the current UTC time, and CleanupExpiredAsync
 * physically removes those rows.
 */
using System.Data.Common;
using EPiServer.Data;

namespace Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.Authentication.EmbeddedAuthServer.Internal;

/// <summary>
/// SQL-backed <see cref="IOAuthStateStore"/> that stores OAuth tokens and
/// authorization codes in the EPi CMS database via <see cref="IDatabaseExecutor"/>.
/// This enables stateless MCP tokens that survive server restarts.
/// </summary>
internal sealed class DbOAuthStateStore : IOAuthStateStore
{
    /// <summary>
    /// Shared executor; every method creates its command from it and disposes it inside the same
    /// delegate.
    /// </summary>
    private readonly IDatabaseExecutor _db;

    public DbOAuthStateStore(IDatabaseExecutor db) => _db = db;

    // ── Authorization codes ──

    public Task StoreAuthorizationCodeAsync(
        AuthorizationCodeEntry code, CancellationToken cancellationToken = default)
    {
        _db.ExecuteTransaction(() =>
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText =
                "INSERT INTO McpOAuthAuthorizationCodes\r\n" +
                "    (CodeHash, ClientId, RedirectUri, CodeChallenge, CodeChallengeMethod, ClaimsJson,\r\n" +
                "     Issuer, CreatedAt, ExpiresAt, EncryptedUpstreamRefreshToken, ClientName)\r\n" +
                "VALUES\r\n" +
                "    (@CodeHash, @ClientId, @RedirectUri, @CodeChallenge, @CodeChallengeMethod, @ClaimsJson,\r\n" +
                "     @Issuer, @CreatedAt, @ExpiresAt, @EncryptedUpstreamRefreshToken, @ClientName)";
            // The row is keyed by this CodeHash value, which RedeemAuthorizationCodeAsync later
            // matches together with ClientId, so callers must produce it the same way on both
            // sides.
            AddParameter(cmd, "@CodeHash", code.CodeHash);
            AddParameter(cmd, "@ClientId", code.ClientId);
            AddParameter(cmd, "@RedirectUri", code.RedirectUri);
            AddParameter(cmd, "@CodeChallenge", code.CodeChallenge);
            AddParameter(cmd, "@CodeChallengeMethod", code.CodeChallengeMethod);
            AddParameter(cmd, "@ClaimsJson", code.ClaimsJson);
            AddParameter(cmd, "@Issuer", code.Issuer);
            AddParameter(cmd, "@CreatedAt", code.CreatedAt);
            AddParameter(cmd, "@ExpiresAt", code.ExpiresAt);
            // Missing optional values are sent as DBNull.Value, because a parameter whose Value is
            // plain null is treated as unset rather than as SQL NULL.
            AddParameter(cmd, "@EncryptedUpstreamRefreshToken", code.EncryptedUpstreamRefreshToken ?? (object)DBNull.Value);
            AddParameter(cmd, "@ClientName", code.ClientName ?? (object)DBNull.Value);
            cmd.ExecuteNonQuery();
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns null when no row matches: an unknown hash, a different client id, a code already
    /// redeemed, or an expired code. For example, a code with ExpiresAt 10:10:00 presented at
    /// exactly 10:10:00 fails, because the comparison is strictly greater-than. Expired rows are
    /// not deleted here; they stay until CleanupExpiredAsync runs.
    /// </summary>
    public Task<AuthorizationCodeEntry?> RedeemAuthorizationCodeAsync(
        string codeHash, string clientId, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(_db.ExecuteTransaction(() =>
        {
            using var cmd = _db.CreateCommand();
            // Atomic delete-and-return: prevents concurrent redemption race
            cmd.CommandText =
                "DELETE FROM McpOAuthAuthorizationCodes\r\n" +
                "OUTPUT DELETED.CodeHash, DELETED.ClientId, DELETED.RedirectUri, DELETED.CodeChallenge,\r\n" +
                "       DELETED.CodeChallengeMethod, DELETED.ClaimsJson, DELETED.Issuer,\r\n" +
                "       DELETED.CreatedAt, DELETED.ExpiresAt,\r\n" +
                "       DELETED.EncryptedUpstreamRefreshToken, DELETED.ClientName\r\n" +
                "WHERE CodeHash = @CodeHash AND ClientId = @ClientId AND ExpiresAt > @Now";
            AddParameter(cmd, "@CodeHash", codeHash);
            AddParameter(cmd, "@ClientId", clientId);
            // "Now" comes from the application server's UTC clock, not the database clock, and
            // stored ExpiresAt values are compared against it.
            AddParameter(cmd, "@Now", DateTime.UtcNow);
            using var reader = cmd.ExecuteReader();
            // When zero rows match, nothing was deleted and the caller gets null.
            if (!reader.Read()) return null;
            // Column ordinals follow the OUTPUT list order, so the two must change together. Dates
            // are marked as UTC to match the DateTime.UtcNow values they are compared with.
            return new AuthorizationCodeEntry
            {
                CodeHash = reader.GetString(0),
                ClientId = reader.GetString(1),
                RedirectUri = reader.GetString(2),
                CodeChallenge = reader.GetString(3),
                CodeChallengeMethod = reader.GetString(4),
                ClaimsJson = reader.GetString(5),
                Issuer = reader.GetString(6),
                CreatedAt = DateTime.SpecifyKind(reader.GetDateTime(7), DateTimeKind.Utc),
                ExpiresAt = DateTime.SpecifyKind(reader.GetDateTime(8), DateTimeKind.Utc),
                EncryptedUpstreamRefreshToken = reader.IsDBNull(9) ? null : reader.GetString(9),
                ClientName = reader.IsDBNull(10) ? null : reader.GetString(10),
            };
        }));
    }

    // ── Refresh tokens ──

    public Task StoreRefreshTokenAsync(
        RefreshTokenEntry token, CancellationToken cancellationToken = default)
    {
        // Each session row carries two keys: SessionId, used by RevokeBySessionIdAsync and shown
        // in listings, and TokenHash, used by redemption and client revocation.
        _db.ExecuteTransaction(() =>
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText =
                "INSERT INTO McpOAuthRefreshTokens\r\n" +
                "    (SessionId, TokenHash, ClientId, Issuer, CreatedAt, ExpiresAt,\r\n" +
                "     EncryptedUpstreamRefreshToken, SubjectId, Username, ClientName)\r\n" +
                "VALUES\r\n" +
                "    (@SessionId, @TokenHash, @ClientId, @Issuer, @CreatedAt, @ExpiresAt,\r\n" +
                "     @EncryptedUpstreamRefreshToken, @SubjectId, @Username, @ClientName)";
            AddParameter(cmd, "@SessionId", token.SessionId);
            AddParameter(cmd, "@TokenHash", token.TokenHash);
            AddParameter(cmd, "@ClientId", token.ClientId);
            AddParameter(cmd, "@Issuer", token.Issuer);
            AddParameter(cmd, "@CreatedAt", token.CreatedAt);
            AddParameter(cmd, "@ExpiresAt", token.ExpiresAt);
            AddParameter(cmd, "@EncryptedUpstreamRefreshToken", token.EncryptedUpstreamRefreshToken ?? (object)DBNull.Value);
            // SubjectId, Username and ClientName may be NULL. A NULL SubjectId row is never
            // removed by RevokeUserTokensAsync, and a NULL column never satisfies a LIKE search.
            AddParameter(cmd, "@SubjectId", token.SubjectId ?? (object)DBNull.Value);
            AddParameter(cmd, "@Username", token.Username ?? (object)DBNull.Value);
            AddParameter(cmd, "@ClientName", token.ClientName ?? (object)DBNull.Value);
            cmd.ExecuteNonQuery();
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Redeeming deletes the session row, so a second use of the same hash returns null. The
    /// session also vanishes from listings unless the caller stores a new row.
    /// </summary>
    public Task<RefreshTokenEntry?> RedeemRefreshTokenAsync(
        string tokenHash, string clientId, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(_db.ExecuteTransaction(() =>
        {
            using var cmd = _db.CreateCommand();
            // Atomic delete-and-return: prevents concurrent redemption race
            cmd.CommandText =
                "DELETE FROM McpOAuthRefreshTokens\r\n" +
                "OUTPUT DELETED.SessionId, DELETED.TokenHash, DELETED.ClientId, DELETED.Issuer,\r\n" +
                "       DELETED.CreatedAt, DELETED.ExpiresAt,\r\n" +
                "       DELETED.EncryptedUpstreamRefreshToken, DELETED.SubjectId,\r\n" +
                "       DELETED.Username, DELETED.ClientName\r\n" +
                "WHERE TokenHash = @TokenHash AND ClientId = @ClientId AND ExpiresAt > @Now";
            AddParameter(cmd, "@TokenHash", tokenHash);
            AddParameter(cmd, "@ClientId", clientId);
            AddParameter(cmd, "@Now", DateTime.UtcNow);
            using var reader = cmd.ExecuteReader();
            if (!reader.Read()) return null;
            // ReadRefreshToken reads by ordinal, so this OUTPUT list must keep the same column
            // order as the page SELECT in ListSessionsPagedAsync.
            return ReadRefreshToken(reader);
        }));
    }

    /// <summary>
    /// Unlike redemption, there is no expiry check here, so expired rows are deleted too. Because
    /// ClientId is required, a row belonging to another client is never removed. Returns true when
    /// at least one row was deleted.
    /// </summary>
    public Task<bool> RevokeRefreshTokenByClientAsync(
        string tokenHash, string clientId, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(_db.ExecuteTransaction(() =>
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText =
                "DELETE FROM McpOAuthRefreshTokens WHERE TokenHash = @TokenHash AND ClientId = @ClientId";
            AddParameter(cmd, "@TokenHash", tokenHash);
            AddParameter(cmd, "@ClientId", clientId);
            return cmd.ExecuteNonQuery() > 0;
        }));
    }

    /// <summary>
    /// Deletes by SessionId alone, whatever the client or expiry; returns false when no such row
    /// exists.
    /// </summary>
    public Task<bool> RevokeBySessionIdAsync(
        string sessionId, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(_db.ExecuteTransaction(() =>
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText =
                "DELETE FROM McpOAuthRefreshTokens WHERE SessionId = @SessionId";
            AddParameter(cmd, "@SessionId", sessionId);
            return cmd.ExecuteNonQuery() > 0;
        }));
    }

    /// <summary>
    /// Removes every refresh-token row for the client, live or expired; authorization codes in the
    /// other table are left untouched.
    /// </summary>
    public Task RevokeClientTokensAsync(
        string clientId, CancellationToken cancellationToken = default)
    {
        _db.ExecuteTransaction(() =>
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText =
                "DELETE FROM McpOAuthRefreshTokens WHERE ClientId = @ClientId";
            AddParameter(cmd, "@ClientId", clientId);
            cmd.ExecuteNonQuery();
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Removes all sessions for the subject; rows whose SubjectId is NULL never match.
    /// </summary>
    public Task RevokeUserTokensAsync(
        string subjectId, CancellationToken cancellationToken = default)
    {
        _db.ExecuteTransaction(() =>
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText =
                "DELETE FROM McpOAuthRefreshTokens WHERE SubjectId = @SubjectId";
            AddParameter(cmd, "@SubjectId", subjectId);
            cmd.ExecuteNonQuery();
        });
        return Task.CompletedTask;
    }

    public Task<(IReadOnlyList<RefreshTokenEntry> Entries, int Total)> ListSessionsPagedAsync(
        string? query, string? field, int skip, int take,
        CancellationToken cancellationToken = default)
    {
        var result = _db.Execute(() =>
        {
            using var cmd = _db.CreateCommand();

            // Build WHERE clause
            var filter = "ExpiresAt > @Now";
            // The count and page statements share this one @Now, so both use the same expiry
            // cutoff.
            AddParameter(cmd, "@Now", DateTime.UtcNow);

            if (!string.IsNullOrWhiteSpace(query))
            {
                // Escape LIKE special characters
                var escaped = query
                    .Replace("[", "[[]")
                    .Replace("%", "[%]")
                    .Replace("_", "[_]");
                AddParameter(cmd, "@Query", $"%{escaped}%");

                // The comparison is ordinal: only exactly "client" searches the client columns,
                // and null or any other value searches SubjectId and Username.
                if (field == "client")
                    filter += " AND (ClientId LIKE @Query OR ClientName LIKE @Query)";
                else // any other field — search subject and username
                    filter += " AND (SubjectId LIKE @Query OR Username LIKE @Query)";
            }

            // Combined count + page query using result sets
            // First result set: total count (used for pagination total)
            // Second result set: page items
            cmd.CommandText =
                $"SELECT COUNT(*) FROM McpOAuthRefreshTokens WHERE {filter};\r\n" +
                $"SELECT SessionId, TokenHash, ClientId, Issuer, CreatedAt, ExpiresAt,\r\n" +
                $"       EncryptedUpstreamRefreshToken, SubjectId, Username, ClientName\r\n" +
                $"FROM McpOAuthRefreshTokens\r\n" +
                $"WHERE {filter}\r\n" +
                $"ORDER BY CreatedAt DESC\r\n" +
                $"OFFSET @Skip ROWS FETCH NEXT @Take ROWS ONLY";

            // Applied to newest-first order; for example, skip 20 and take 10 return the 21st to
            // 30th most recent live sessions.
            AddParameter(cmd, "@Skip", skip);
            AddParameter(cmd, "@Take", take);

            using var reader = cmd.ExecuteReader();

            // First result set: count query
            reader.Read();
            var total = reader.GetInt32(0);

            // Advance to second result set: page query
            reader.NextResult();

            var items = new List<RefreshTokenEntry>();
            while (reader.Read())
                items.Add(ReadRefreshToken(reader));

            return (Entries: (IReadOnlyList<RefreshTokenEntry>)items, Total: total);
        });
        return Task.FromResult(result);
    }

    /// <summary>
    /// Groups live sessions by client. MAX(ClientName) picks one non-null name when the rows
    /// differ, and yields NULL only if every row is NULL. LastActivity is the newest CreatedAt,
    /// meaning the latest session creation. Clients with more sessions come first: a client with 3
    /// live rows is listed before one with 1.
    /// </summary>
    public Task<IReadOnlyList<ClientSessionSummary>> ListClientSummariesAsync(
        CancellationToken cancellationToken = default)
    {
        return Task.FromResult<IReadOnlyList<ClientSessionSummary>>(
            _db.Execute(() =>
            {
                using var cmd = _db.CreateCommand();
                cmd.CommandText =
                    "SELECT ClientId, MAX(ClientName) AS ClientName,\r\n" +
                    "       COUNT(*) AS SessionCount, MAX(CreatedAt) AS LastActivity\r\n" +
                    "FROM McpOAuthRefreshTokens\r\n" +
                    "WHERE ExpiresAt > @Now\r\n" +
                    "GROUP BY ClientId\r\n" +
                    "ORDER BY COUNT(*) DESC";
                AddParameter(cmd, "@Now", DateTime.UtcNow);

                using var reader = cmd.ExecuteReader();
                var items = new List<ClientSessionSummary>();
                while (reader.Read())
                {
                    items.Add(new ClientSessionSummary
                    {
                        ClientId = reader.GetString(0),
                        ClientName = reader.IsDBNull(1) ? null : reader.GetString(1),
                        SessionCount = reader.GetInt32(2),
                        LastActivity = DateTime.SpecifyKind(reader.GetDateTime(3), DateTimeKind.Utc),
                    });
                }
                return items;
            }));
    }

    // ── Cleanup ──

    public Task CleanupExpiredAsync(CancellationToken cancellationToken = default)
    {
        // Both deletes run in one batch and one transaction with a single @Now. The <= here is the
        // exact complement of the > used by redemption and listings, so every row those treat as
        // expired is removed.
        _db.ExecuteTransaction(() =>
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText =
                "DELETE FROM McpOAuthAuthorizationCodes WHERE ExpiresAt <= @Now;\r\n" +
                "DELETE FROM McpOAuthRefreshTokens WHERE ExpiresAt <= @Now;";
            AddParameter(cmd, "@Now", DateTime.UtcNow);
            cmd.ExecuteNonQuery();
        });
        return Task.CompletedTask;
    }

    // ── Helpers ──

    private static RefreshTokenEntry ReadRefreshToken(DbDataReader reader) => new()
    {
        SessionId = reader.GetString(0),
        TokenHash = reader.GetString(1),
        ClientId = reader.GetString(2),
        Issuer = reader.GetString(3),
        CreatedAt = DateTime.SpecifyKind(reader.GetDateTime(4), DateTimeKind.Utc),
        ExpiresAt = DateTime.SpecifyKind(reader.GetDateTime(5), DateTimeKind.Utc),
        EncryptedUpstreamRefreshToken = reader.IsDBNull(6) ? null : reader.GetString(6),
        SubjectId = reader.IsDBNull(7) ? null : reader.GetString(7),
        Username = reader.IsDBNull(8) ? null : reader.GetString(8),
        ClientName = reader.IsDBNull(9) ? null : reader.GetString(9),
    };

    /// <summary>
    /// value must not be null; callers pass DBNull.Value for missing data. The provider infers the
    /// parameter type from the boxed runtime value, such as DateTime or int.
    /// </summary>
    private static void AddParameter(DbCommand cmd, string name, object value)
    {
        var p = cmd.CreateParameter();
        p.ParameterName = name;
        p.Value = value;
        cmd.Parameters.Add(p);
    }
}
