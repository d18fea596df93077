/*
 * Checks how the host is set up. It covers BaseUrl validation at start, the 401 challenge that
 * points to the protected resource metadata, the authorization server metadata at both well-known
 * paths, the JWKS and which signing keys it lists, and the HTTPS requirement on the OAuth
 * endpoints. It also covers the SQLite schema and the cleanup of expired rows across restarts, and
 * the sign-in gate on the admin page. Settings go in through UseSetting on the builder, and a
 * failure at start shows up at CreateClient, as the first test relies on.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Xunit;

namespace Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.Tests;

public class HostTests
{
    [Fact]
    public void BaseUrlThatIsNotAbsoluteHttpsStopsTheStart()
    {
        // An http BaseUrl fails options validation, and that failure surfaces when the first
        // client is created.
        using var site = new TestSite(configure: b => b.UseSetting("Optimizely:Cms:Mcp:Authentication:BaseUrl", "http://example.com/path"));
        Assert.ThrowsAny<OptionsValidationException>(() => site.CreateClient());
    }

    [Fact]
    public async Task McpEndpointWithoutTokenPointsAtProtectedResourceMetadata()
    {
        using var site = new TestSite();
        var client = site.CreateClient();
        var response = await client.PostAsync("/mcp", new StringContent("{}", System.Text.Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        var challenge = response.Headers.WwwAuthenticate.ToString();
        // The challenge in WWW-Authenticate carries the resource_metadata URL, which is then
        // fetched to read the resource, authorization server and scope.
        var metadataUrl = System.Text.RegularExpressions.Regex.Match(challenge, "resource_metadata=\"([^\"]+)\"").Groups[1].Value;

        using var metadata = JsonDocument.Parse(await client.GetStringAsync(metadataUrl));
        Assert.Equal("https://localhost/mcp", metadata.RootElement.GetProperty("resource").GetString());
        Assert.Equal("https://localhost/_mcpauthz", metadata.RootElement.GetProperty("authorization_servers")[0].GetString());
        Assert.Equal("mcp:tools", metadata.RootElement.GetProperty("scopes_supported")[0].GetString());
    }

    /// <summary>
    /// One path appends the well-known segment to the issuer path; the other puts the well-known
    /// segment first and the issuer path after it. Both must serve the same metadata.
    /// </summary>
    [Theory]
    [InlineData("/_mcpauthz/.well-known/oauth-authorization-server")]
    [InlineData("/.well-known/oauth-authorization-server/_mcpauthz")]
    public async Task AuthorizationServerMetadataIsServedAtBothPlaces(string path)
    {
        using var site = new TestSite();
        using var metadata = JsonDocument.Parse(await site.CreateClient().GetStringAsync(path));
        Assert.Equal("https://localhost/_mcpauthz", metadata.RootElement.GetProperty("issuer").GetString());
        Assert.Equal("https://localhost/_mcpauthz/token", metadata.RootElement.GetProperty("token_endpoint").GetString());
    }

    [Fact]
    public async Task JwksHoldsThePublicHalfOfTheDevelopmentKeyThatChecksIssuedTokens()
    {
        using var site = new TestSite();
        var client = site.CreateClient();
        var json = await client.GetStringAsync("/_mcpauthz/jwks.json");
        using var jwks = JsonDocument.Parse(json);
        var key = Assert.Single(jwks.RootElement.GetProperty("keys").EnumerateArray());
        // With no certificates configured, the JWKS holds a single development key under this kid.
        Assert.Equal("development-mcp-signing-key", key.GetProperty("kid").GetString());
        Assert.True(key.TryGetProperty("n", out _) && key.TryGetProperty("e", out _));
        // Only the public RSA members n and e may appear; every private parameter must be missing.
        foreach (var member in new[] { "d", "p", "q", "dp", "dq", "qi" })
            Assert.False(key.TryGetProperty(member, out _), member);

        var (_, tokens) = await TestSite.RedeemCodeAsync(client, await site.GetCodeAsync(client));
        var accessToken = tokens.GetProperty("access_token").GetString();
        // The issued token is validated against nothing but the served JWKS, which proves the
        // listed key is the one that signs, and the MCP endpoint then accepts the token.
        var result = await new JsonWebTokenHandler().ValidateTokenAsync(accessToken, new TokenValidationParameters
        {
            ValidIssuer = "https://localhost/_mcpauthz", ValidAudience = "https://localhost/mcp", IssuerSigningKeys = new JsonWebKeySet(json).GetSigningKeys()
        });
        Assert.True(result.IsValid, result.Exception?.Message);
        Assert.NotEqual(HttpStatusCode.Unauthorized, (await TestSite.PostMcpAsync(client, accessToken)).StatusCode);
    }

    [Fact]
    public async Task BaseUrlIsTheBaseOfTheEndpointsAndTheUpstreamCallback()
    {
        const string baseUrl = "https://mcp.example.com";
        using var site = new TestSite(configure: b => b.UseSetting("Optimizely:Cms:Mcp:Authentication:BaseUrl", baseUrl));
        var client = site.CreateClient();
        using var metadata = JsonDocument.Parse(await client.GetStringAsync("/_mcpauthz/.well-known/oauth-authorization-server"));
        // Every endpoint in the metadata starts from BaseUrl, even though the requests reach the
        // test host.
        foreach (var name in new[] { "issuer", "authorization_endpoint", "token_endpoint", "revocation_endpoint", "jwks_uri" })
            Assert.StartsWith(baseUrl + "/_mcpauthz", metadata.RootElement.GetProperty(name).GetString());

        var upstream = (await client.GetAsync(TestSite.AuthorizePath())).Headers.Location!;
        // The callback sent upstream is built from BaseUrl as well.
        Assert.Equal(baseUrl + "/_mcpauthz/callback", QueryHelpers.ParseQuery(upstream.Query)["redirect_uri"]);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task JwksPrefersTheOidcSigningCertificatesElseListsAll(bool withOidcSigning)
    {
        // When a certificate named oidc-signing exists, it is listed and "other" is left out;
        // otherwise "other" is listed, so thumbprints[0] is checked in both cases.
        var names = withOidcSigning ? new[] { "oidc-signing", "other" } : new[] { "other" };
        var thumbprints = new List<string>();
        var paths = new List<string>();
        using var site = new TestSite(configure: b =>
        {
            for (var i = 0; i < names.Length; i++)
            {
                // Each certificate is a new self-signed 2048-bit RSA certificate, valid from a day
                // ago to a day ahead, written to a temp PFX with a password and registered under
                // EPiServer:Certificates:{i}.
                using var rsa = RSA.Create(2048);
                using var certificate = new CertificateRequest("CN=" + names[i], rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                    .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
                var path = Path.Combine(Path.GetTempPath(), $"mcp-{Guid.NewGuid():N}.pfx");
                File.WriteAllBytes(path, certificate.Export(X509ContentType.Pfx, "pw"));
                thumbprints.Add(certificate.Thumbprint);
                paths.Add(path);
                b.UseSetting($"EPiServer:Certificates:{i}:Name", names[i]);
                b.UseSetting($"EPiServer:Certificates:{i}:Path", path);
                b.UseSetting($"EPiServer:Certificates:{i}:Password", "pw");
            }
        });
        using var jwks = JsonDocument.Parse(await site.CreateClient().GetStringAsync("/_mcpauthz/jwks.json"));
        // The kids are compared with the certificate thumbprints.
        var kids = jwks.RootElement.GetProperty("keys").EnumerateArray().Select(k => k.GetProperty("kid").GetString()).ToList();
        Assert.Contains(thumbprints[0], kids);
        if (withOidcSigning)
            Assert.DoesNotContain(thumbprints[1], kids);
        paths.ForEach(File.Delete);
    }

    [Fact]
    public async Task OAuthEndpointsRefusePlainHttp()
    {
        using var site = new TestSite();
        // A plain http base address gets 403 with an https_required error.
        var response = await site.CreateClient("http://localhost").GetAsync("/_mcpauthz/jwks.json");
        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        Assert.Contains("https_required", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task SchemaIsCreatedAtStartAndASecondStartKeepsItAndCleansExpiredRows()
    {
        // Both sites open the same database file, so the second start sees what the first one
        // left.
        var path = Path.Combine(Path.GetTempPath(), $"mcp-{Guid.NewGuid():N}.db");
        using (var first = new TestSite(path))
        {
            first.CreateClient();
            using var connection = new SqliteConnection("Data Source=" + path);
            connection.Open();
            using var insert = connection.CreateCommand();
            // Inserts two refresh-token rows directly: s1 expires far in the future and s2 has
            // already expired.
            insert.CommandText = "INSERT INTO McpOAuthRefreshTokens (SessionId, TokenHash, ClientId, Issuer, CreatedAt, ExpiresAt) VALUES ('s1', 'h1', 'c1', 'i', '2026-01-01', '2999-01-01'), ('s2', 'h2', 'c1', 'i', '2000-01-01', '2000-01-02')";
            insert.ExecuteNonQuery();
        }

        using var second = new TestSite(path);
        second.CreateClient();
        using var check = new SqliteConnection("Data Source=" + path);
        check.Open();
        using var count = check.CreateCommand();
        count.CommandText = "SELECT COUNT(*) FROM McpOAuthRefreshTokens";
        // Cleanup may finish after CreateClient returns, so this polls up to 600 times at 50 ms
        // (about 30 seconds) until a single row is left.
        for (var i = 0; i < 600 && (long)count.ExecuteScalar()! > 1; i++)
            await Task.Delay(50);
        count.CommandText = "SELECT group_concat(SessionId) FROM McpOAuthRefreshTokens";
        // Only s1 remains, showing that the second start removed the expired row and kept the live
        // one.
        Assert.Equal("s1", count.ExecuteScalar());
        // The codes table still exists after the second start, so creating the schema did not drop
        // it.
        count.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'McpOAuthAuthorizationCodes'";
        Assert.Equal(1L, count.ExecuteScalar());
        File.Delete(path);
    }

    [Fact]
    public async Task AdminPageWithoutSignInIsRefused()
    {
        using var site = new TestSite();
        var response = await site.CreateClient().GetAsync("/EPiServer/McpTools/OAuthClients");
        // An anonymous request for the admin page is redirected to the login page.
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.Contains("/util/login", response.Headers.Location!.ToString());
    }
}
