// Starts the example site against the identity provider stand-in, each on a test server, with a
// database file of its own.
using IdentityProviderStandIn;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.WebUtilities;

namespace Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.Tests;

/// <summary>
/// Owns two in-memory servers and a SQLite file; disposing it shuts both servers down, and it
/// deletes the file only when the file was generated here.
/// </summary>
public sealed class TestSite : IDisposable
{
    public const string Authority = "http://idp.test";
    public const string ClientId = "example-mcp-client";
    public const string RedirectUri = "http://127.0.0.1:8765/callback";
    public const string Verifier = "test-verifier-0123456789-abcdefghijklmnopqrstuvwxyz";
    /// <summary>
    /// PKCE S256 pair: the challenge is the base64url SHA-256 of the ASCII verifier, so a token
    /// request sending Verifier matches an authorize request that sent Challenge.
    /// </summary>
    public static readonly string Challenge = WebEncoders.Base64UrlEncode(SHA256.HashData(Encoding.ASCII.GetBytes(Verifier)));

    public WebApplicationFactory<IdentityProviderProgram> Idp { get; }
    public WebApplicationFactory<Program> Site { get; }
    public string DatabasePath { get; }
    /// <summary>
    /// True only when no path was passed in, so a database supplied by the caller survives Dispose
    /// and can be handed to another instance.
    /// </summary>
    private readonly bool _ownsDatabase;

    public TestSite(string? databasePath = null, Action<IWebHostBuilder>? configure = null)
    {
        _ownsDatabase = databasePath is null;
        // The "N" format gives 32 hex digits without hyphens, so each instance gets its own file
        // in the temp folder.
        DatabasePath = databasePath ?? Path.Combine(Path.GetTempPath(), $"mcp-{Guid.NewGuid():N}.db");
        Idp = new WebApplicationFactory<IdentityProviderProgram>()
            .WithWebHostBuilder(b => b.UseSetting("Issuer", Authority));
        Site = new WebApplicationFactory<Program>().WithWebHostBuilder(b =>
        {
            b.UseSetting("ConnectionStrings:EPiServerDB", "Data Source=" + DatabasePath);
            b.UseSetting("OptimizelyIdentityOptions:Authority", Authority);
            // The named client's primary handler targets the identity provider's test server, so
            // site requests made through "TalroRiaBackchannel" stay in memory; reading Idp.Server
            // starts that server if it is not running yet.
            b.ConfigureTestServices(services => services.AddHttpClient("TalroRiaBackchannel")
                .ConfigurePrimaryHttpMessageHandler(() => Idp.Server.CreateHandler()));
            // Runs after the settings above, so a test's own configuration can override them.
            configure?.Invoke(b);
        });
    }

    /// <summary>
    /// Redirects are not followed, so callers can read each Location header; the sign-in helpers
    /// depend on this.
    /// </summary>
    public HttpClient CreateClient(string baseAddress = "https://localhost") =>
        Site.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri(baseAddress), AllowAutoRedirect = false });

    /// <summary>
    /// Defaults describe the pre-registered client and the Challenge from above, with response_type
    /// code and scope mcp:tools.
    /// </summary>
    public static string AuthorizePath(string clientId = ClientId, string redirectUri = RedirectUri, string state = "client-state") =>
        QueryHelpers.AddQueryString("/_mcpauthz/authorize", new Dictionary<string, string?>
        {
            ["client_id"] = clientId, ["redirect_uri"] = redirectUri, ["response_type"] = "code", ["state"] = state,
            ["code_challenge"] = Challenge, ["code_challenge_method"] = "S256", ["scope"] = "mcp:tools"
        });

    /// <summary>Signs the user in on the identity provider from its authorize URL and follows the
    /// site's callback; gives the redirect to the MCP client.</summary>
    public async Task<Uri> SignInUpstreamAsync(HttpClient client, Uri upstreamAuthorize, string decision = "allow", string username = "editor@example.com")
    {
        // Takes client_id, redirect_uri, state and code_challenge from the upstream URL; a missing
        // one fails at the null-forgiving reads below.
        var query = QueryHelpers.ParseQuery(upstreamAuthorize.Query);
        var idp = Idp.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["client_id"] = query["client_id"]!, ["redirect_uri"] = query["redirect_uri"]!, ["state"] = query["state"]!,
            ["code_challenge"] = query["code_challenge"]!, ["username"] = username, ["password"] = "editor-password", ["decision"] = decision
        });
        // With redirects off, the identity provider's Location is the site's callback URL, which
        // is then fetched with the site's own client.
        var callback = (await idp.PostAsync("/v1/authorize", form)).Headers.Location!;
        // The callback's Location is the redirect to the MCP client, carrying the code or an
        // error.
        return (await client.GetAsync(callback)).Headers.Location!;
    }

    /// <summary>Runs authorize and upstream sign-in for the pre-registered client; gives its code.</summary>
    public async Task<string> GetCodeAsync(HttpClient client, string username = "editor@example.com")
    {
        // The site's authorize endpoint answers with a redirect whose Location is the upstream
        // authorize URL.
        var upstream = (await client.GetAsync(AuthorizePath())).Headers.Location!;
        return QueryHelpers.ParseQuery((await SignInUpstreamAsync(client, upstream, username: username)).Query)["code"]!;
    }

    public static async Task<(HttpResponseMessage Response, JsonElement Body)> PostTokenAsync(HttpClient client, Dictionary<string, string> form)
    {
        var response = await client.PostAsync("/_mcpauthz/token", new FormUrlEncodedContent(form));
        // The body is parsed as JSON whatever the status, so an error response without a JSON body
        // throws here.
        return (response, JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement);
    }

    public static Task<(HttpResponseMessage Response, JsonElement Body)> RedeemCodeAsync(HttpClient client, string code, string verifier = Verifier, string redirectUri = RedirectUri, string clientId = ClientId) =>
        PostTokenAsync(client, new() { ["grant_type"] = "authorization_code", ["code"] = code, ["client_id"] = clientId, ["redirect_uri"] = redirectUri, ["code_verifier"] = verifier });

    public static Task<(HttpResponseMessage Response, JsonElement Body)> RefreshAsync(HttpClient client, string refreshToken) =>
        PostTokenAsync(client, new() { ["grant_type"] = "refresh_token", ["refresh_token"] = refreshToken, ["client_id"] = ClientId });

    /// <summary>Posts an empty JSON body to the MCP endpoint with the token as bearer credential.</summary>
    public static Task<HttpResponseMessage> PostMcpAsync(HttpClient client, string? token)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "/mcp") { Content = new StringContent("{}", Encoding.UTF8, "application/json") };
        // With a null token the header carries only the scheme "Bearer".
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client.SendAsync(request);
    }

    public void Dispose()
    {
        // The site goes first because its backchannel handler comes from the identity provider's
        // server.
        Site.Dispose();
        Idp.Dispose();
        // Pooled SQLite connections can keep the file open, so the pools are cleared before the
        // file is deleted.
        SqliteConnection.ClearAllPools();
        if (_ownsDatabase)
            File.Delete(DatabasePath);
    }
}
