/*
 * Tests authorization for clients whose client_id is the URL of a JSON metadata document, which
 * the server fetches through the named "CimdBackchannel" HTTP client. Site replaces that client's
 * primary handler with a DocumentServer, switches the feature setting, and can give the memory
 * cache a settable clock, so tests control the document body, its Cache-Control header and time.
 * The full path goes authorize, then the consent page, then approve with the antiforgery token and
 * state, then the upstream sign-in and code redemption. Other tests cover document validation,
 * caching, loopback refusal and consent-page errors.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.TestHost;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Internal;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.Tests;

public class CimdTests
{
    /// <summary>
    /// DocumentServer answers 200 only for this exact URI, and Document uses it as the default
    /// client_id so that the document matches its own URL.
    /// </summary>
    private const string DocumentUrl = "https://client.example/mcp/client.json";

    /// <summary>Serves the client's metadata document to the "CimdBackchannel" client and counts the fetches.</summary>
    private sealed class DocumentServer : HttpMessageHandler
    {
        /// <summary>
        /// Tests set Body and CacheControl before any request; Fetches counts every request,
        /// including those answered 404, and is raised with Interlocked in case requests overlap.
        /// </summary>
        public string Body = Document();
        public string? CacheControl;
        public int Fetches;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Interlocked.Increment(ref Fetches);
            // Any other URI gets 404 but still carries the same body.
            var response = new HttpResponseMessage(request.RequestUri!.AbsoluteUri == DocumentUrl ? HttpStatusCode.OK : HttpStatusCode.NotFound)
            {
                Content = new StringContent(Body, Encoding.UTF8, "application/json"),
                RequestMessage = request,
            };
            // With CacheControl left null no header is sent, and the caching theory expects such a
            // document to be cached anyway.
            if (CacheControl is not null)
                response.Headers.TryAddWithoutValidation("Cache-Control", CacheControl);
            return Task.FromResult(response);
        }
    }

    /// <summary>
    /// The JSON is built by interpolation with redirectUris inserted raw, so tests can pass values
    /// of the wrong shape such as [], [1] or a bare string.
    /// </summary>
    private static string Document(string clientId = DocumentUrl, string redirectUris = $"[\"{TestSite.RedirectUri}\"]") =>
        $"{{\"client_id\":\"{clientId}\",\"client_name\":\"Document Client\",\"client_uri\":\"https://client.example/\",\"redirect_uris\":{redirectUris}}}";

    /// <summary>
    /// enabled goes into the setting as its ToString form; with no clock given, the cache keeps its
    /// own clock.
    /// </summary>
    private static TestSite Site(DocumentServer server, bool enabled = true, ISystemClock? clock = null) => new(configure: b =>
    {
        b.UseSetting("Optimizely:Cms:Mcp:Authentication:EnableClientIdMetadataDocuments", enabled.ToString());
        b.ConfigureTestServices(services =>
        {
            // Every "CimdBackchannel" client gets the same server instance, so Fetches counts the
            // fetches of the whole site.
            services.AddHttpClient("CimdBackchannel").ConfigurePrimaryHttpMessageHandler(() => server);
            services.Configure<MemoryCacheOptions>(options => options.Clock = clock ?? options.Clock);
        });
    });

    /// <summary>
    /// Lets tests move the cache's notion of now forward without waiting.
    /// </summary>
    private sealed class TestClock : ISystemClock
    {
        public DateTimeOffset UtcNow { get; set; } = DateTimeOffset.UtcNow;
    }

    private static Task<HttpResponseMessage> AuthorizeAsync(HttpClient client, string redirectUri = TestSite.RedirectUri) =>
        client.GetAsync(TestSite.AuthorizePath(DocumentUrl, redirectUri));

    /// <summary>
    /// The first authorize for a document client redirects to the consent page rather than
    /// upstream; this asserts that and returns the page's HTML.
    /// </summary>
    private static async Task<string> OpenConsentAsync(HttpClient client)
    {
        var consent = (await AuthorizeAsync(client)).Headers.Location!;
        Assert.Equal("/EPiServer/McpTools/Consent", consent.AbsolutePath);
        return await client.GetStringAsync(consent);
    }

    /// <summary>
    /// Reads an input's value by its name, assuming that name comes before value in the tag, and
    /// HTML-decodes it; it gives an empty string when there is no match.
    /// </summary>
    private static string Field(string page, string name) =>
        WebUtility.HtmlDecode(Regex.Match(page, $"name=\"{name}\"[^>]*value=\"([^\"]*)\"").Groups[1].Value);

    [Fact]
    public async Task DocumentClientConsentsAndApprovesThroughToAToken()
    {
        using var site = Site(new DocumentServer());
        var client = site.CreateClient();
        var page = await OpenConsentAsync(client);
        // The page shows the client name and link taken from the document, plus the loopback host
        // of the redirect URI with a note that it is on the user's own computer.
        Assert.Contains("Authorize Document Client", page);
        Assert.Contains("href=\"https://client.example/\"", page);
        Assert.Contains("<strong>127.0.0.1</strong>", page);
        Assert.Contains("on your own computer", page);

        // Approve needs both the form's antiforgery token and the state echoed back from the page;
        // on success it redirects to the upstream sign-in.
        var approve = await client.PostAsync("/EPiServer/McpTools/Consent/Approve", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["__RequestVerificationToken"] = Field(page, "__RequestVerificationToken"), ["state"] = Field(page, "state")
        }));
        Assert.Equal(HttpStatusCode.Redirect, approve.StatusCode);
        var redirect = await site.SignInUpstreamAsync(client, approve.Headers.Location!);
        var code = QueryHelpers.ParseQuery(redirect.Query)["code"]!;

        // The code is redeemed with the document URL as client_id, the same value used at
        // authorize.
        var (response, body) = await TestSite.RedeemCodeAsync(client, code, clientId: DocumentUrl);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.False(string.IsNullOrEmpty(body.GetProperty("access_token").GetString()));
    }

    /// <summary>
    /// The cases are a client_id that differs from the document's URL, an empty redirect list, a
    /// non-string entry, and redirect_uris given as a string instead of an array; each gets 400
    /// invalid_client with its own message.
    /// </summary>
    [Theory]
    [InlineData("https://client.example/other.json", $"[\"{TestSite.RedirectUri}\"]", "does not match the document URL")]
    [InlineData(DocumentUrl, "[]", "at least one redirect URI")]
    [InlineData(DocumentUrl, "[1]", "must be strings")]
    [InlineData(DocumentUrl, "\"http://127.0.0.1:8765/callback\"", "'redirect_uris' array")]
    public async Task AuthorizeRefusesADocumentThatFailsValidation(string clientId, string redirectUris, string message)
    {
        using var site = Site(new DocumentServer { Body = Document(clientId, redirectUris) });
        var response = await AuthorizeAsync(site.CreateClient());
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        var body = await response.Content.ReadAsStringAsync();
        Assert.Contains("\"error\":\"invalid_client\"", body);
        Assert.Contains(message, body);
    }

    [Fact]
    public async Task AuthorizeRefusesARedirectUriThatTheDocumentDoesNotList()
    {
        using var site = Site(new DocumentServer());
        // Port 9999 is not listed in the document, so the redirect URI is refused even though the
        // document itself is valid.
        var response = await AuthorizeAsync(site.CreateClient(), "http://127.0.0.1:9999/other");
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("client metadata document", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task AuthorizeRefusesDocumentClientsWhenTheyAreTurnedOff()
    {
        var server = new DocumentServer();
        using var site = Site(server, enabled: false);
        var response = await AuthorizeAsync(site.CreateClient());
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("not enabled", await response.Content.ReadAsStringAsync());
        // Zero fetches shows that the document is never requested while the feature is off.
        Assert.Equal(0, server.Fetches);
    }

    /// <summary>
    /// With no header or max-age=300, the second authorize is served from the cache (one fetch);
    /// no-store makes each authorize fetch again (two).
    /// </summary>
    [Theory]
    [InlineData(null, 1)]
    [InlineData("max-age=300", 1)]
    [InlineData("no-store", 2)]
    public async Task TheDocumentIsCachedAsItsCacheControlAllows(string? cacheControl, int fetches)
    {
        var server = new DocumentServer { CacheControl = cacheControl };
        using var site = Site(server);
        var client = site.CreateClient();
        Assert.Equal(HttpStatusCode.Redirect, (await AuthorizeAsync(client)).StatusCode);
        Assert.Equal(HttpStatusCode.Redirect, (await AuthorizeAsync(client)).StatusCode);
        Assert.Equal(fetches, server.Fetches);
    }

    [Fact]
    public async Task TheDocumentIsFetchedAgainOnceItsMaxAgeHasPassedHoweverOftenItIsUsed()
    {
        var server = new DocumentServer { CacheControl = "max-age=60" };
        var clock = new TestClock();
        using var site = Site(server, clock: clock);
        var client = site.CreateClient();
        // The clock moves 40 seconds after each pass, so requests run at 0, 40 and 80 seconds;
        // with max-age=60 the first fetch serves 0 and 40, and use at 40 does not extend the
        // entry, so it has expired at 80, giving 2 fetches.
        for (var i = 0; i < 3; i++, clock.UtcNow = clock.UtcNow.AddSeconds(40))
            Assert.Equal(HttpStatusCode.Redirect, (await AuthorizeAsync(client)).StatusCode);
        Assert.Equal(2, server.Fetches);
    }

    [Theory]
    [InlineData("https://localhost/mcp/client.json")]
    [InlineData("https://[::ffff:127.0.0.2]/mcp/client.json")]
    public async Task TheSsrfSafeHandlerRefusesALoopbackDocumentUrl(string clientId)
    {
        // A plain TestSite keeps its own backchannel handler, which refuses both localhost and an
        // IPv4-mapped IPv6 loopback address with a "blocked address" error.
        using var site = new TestSite();
        var response = await site.CreateClient().GetAsync(TestSite.AuthorizePath(clientId));
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("blocked address", await response.Content.ReadAsStringAsync());
    }

    [Theory]
    [InlineData("", "Missing state parameter")]
    [InlineData("?state=tampered", "has expired")]
    public async Task ConsentWithoutAValidStateShowsTheError(string query, string message)
    {
        using var site = Site(new DocumentServer());
        var page = await site.CreateClient().GetStringAsync("/EPiServer/McpTools/Consent" + query);
        Assert.Contains(message, page);
        Assert.DoesNotContain("<form", page);
    }

    [Fact]
    public async Task ApproveWithoutTheAntiforgeryTokenIsRefused()
    {
        using var site = Site(new DocumentServer());
        var client = site.CreateClient();
        var page = await OpenConsentAsync(client);
        // The form posts only the state and no antiforgery token, and gets 400.
        var response = await client.PostAsync("/EPiServer/McpTools/Consent/Approve",
            new FormUrlEncodedContent(new Dictionary<string, string> { ["state"] = Field(page, "state") }));
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
    }

    [Fact]
    public async Task CancelGoesBackToTheClientWithAccessDeniedAndItsState()
    {
        using var site = Site(new DocumentServer());
        var page = await OpenConsentAsync(site.CreateClient());
        // The href is HTML-decoded because its & is encoded; the link returns to the client's
        // redirect URI with access_denied and the client's original state.
        var cancel = WebUtility.HtmlDecode(Regex.Match(page, "<a href=\"([^\"]*)\">Cancel</a>").Groups[1].Value);
        Assert.Equal(TestSite.RedirectUri + "?error=access_denied&state=client-state", cancel);
    }
}
