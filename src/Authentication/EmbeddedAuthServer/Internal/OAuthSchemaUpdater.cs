/*
 * Creates the two tables DbOAuthStateStore reads and writes, each only when it is missing, so
 * running the update again leaves existing tables and rows as they are.
 */
using EPiServer.Data;
using EPiServer.Data.SchemaUpdates;

namespace Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.Authentication.EmbeddedAuthServer.Internal;

internal sealed class OAuthSchemaUpdater : ISchemaUpdater
{
    private readonly IDatabaseExecutor _db;

    public OAuthSchemaUpdater(IDatabaseExecutor db) => _db = db;

    public void Update()
    {
        _db.ExecuteTransaction(() =>
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText =
                "IF OBJECT_ID(N'McpOAuthAuthorizationCodes', N'U') IS NULL\r\n" +
                "CREATE TABLE McpOAuthAuthorizationCodes (\r\n" +
                "    CodeHash NVARCHAR(128) NOT NULL PRIMARY KEY,\r\n" +
                "    ClientId NVARCHAR(2048) NOT NULL,\r\n" +
                "    RedirectUri NVARCHAR(2048) NOT NULL,\r\n" +
                "    CodeChallenge NVARCHAR(128) NOT NULL,\r\n" +
                "    CodeChallengeMethod NVARCHAR(16) NOT NULL,\r\n" +
                "    ClaimsJson NVARCHAR(MAX) NOT NULL,\r\n" +
                "    Issuer NVARCHAR(2048) NOT NULL,\r\n" +
                "    CreatedAt DATETIME2 NOT NULL,\r\n" +
                "    ExpiresAt DATETIME2 NOT NULL,\r\n" +
                "    EncryptedUpstreamRefreshToken NVARCHAR(MAX) NULL,\r\n" +
                "    ClientName NVARCHAR(512) NULL);\r\n" +
                "IF OBJECT_ID(N'McpOAuthRefreshTokens', N'U') IS NULL\r\n" +
                "CREATE TABLE McpOAuthRefreshTokens (\r\n" +
                "    SessionId NVARCHAR(64) NOT NULL PRIMARY KEY,\r\n" +
                "    TokenHash NVARCHAR(128) NOT NULL UNIQUE,\r\n" +
                "    ClientId NVARCHAR(2048) NOT NULL,\r\n" +
                "    Issuer NVARCHAR(2048) NOT NULL,\r\n" +
                "    CreatedAt DATETIME2 NOT NULL,\r\n" +
                "    ExpiresAt DATETIME2 NOT NULL,\r\n" +
                "    EncryptedUpstreamRefreshToken NVARCHAR(MAX) NULL,\r\n" +
                "    SubjectId NVARCHAR(256) NULL,\r\n" +
                "    Username NVARCHAR(256) NULL,\r\n" +
                "    ClientName NVARCHAR(512) NULL);";
            cmd.ExecuteNonQuery();
        });
    }
}
