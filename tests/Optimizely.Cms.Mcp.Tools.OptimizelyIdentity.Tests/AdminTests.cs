/*
 * Exercises the admin screen for MCP sessions against a TestSite. It covers sign-in through the
 * login form, the menu entry and its role gate, and the JSON store under Store, which lists,
 * pages, searches and revokes sessions. Each test builds its own site, so sessions made in one
 * test never show up in another. OpenAdminPageAsync is the usual entry point: it first creates the
 * requested number of sessions by getting and redeeming codes, then signs the admin in, loads the
 * page and puts the page's antiforgery token on the client's default headers so that every later
 * store call carries it.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.Tests;

public class AdminTests
{
    /// <summary>
    /// Session ids and action names are appended straight onto this path, which is why it ends with
    /// a slash.
    /// </summary>
    private const string Store = "/EPiServer/McpTools/stores/mcpsessions/";

    /// <summary>
    /// Posts the login form and returns the client that made the request, so callers go on as that
    /// user; the defaults sign in as the admin account.
    /// </summary>
    private static async Task<HttpClient> SignInAsync(TestSite site, string username = "admin", string password = "admin-password")
    {
        var client = site.CreateClient();
        var response = await client.PostAsync("/util/login", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["username"] = username, ["password"] = password, ["returnUrl"] = "/EPiServer/"
        }));
        // Only a redirect counts as a successful sign-in, so a rejected login fails the test here
        // rather than later as an unexpected page.
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        return client;
    }

    /// <summary>Signs the admin in, opens the admin page and sends its antiforgery token from then on.</summary>
    private static async Task<HttpClient> OpenAdminPageAsync(TestSite site, int sessions)
    {
        // Each pass uses its own client, so each redeemed code becomes a separate session; with
        // sessions 3 the store later reports a total of 3.
        for (var i = 0; i < sessions; i++)
        {
            var mcpClient = site.CreateClient();
            await TestSite.RedeemCodeAsync(mcpClient, await site.GetCodeAsync(mcpClient));
        }
        var client = await SignInAsync(site);
        var page = await client.GetStringAsync("/EPiServer/McpTools/OAuthClients");
        Assert.Contains("stores/mcpsessions/", page);
        // The token is read from a script literal of the form 'RequestVerificationToken': '...';
        // if the pattern is missing, Groups[1].Value is empty and later writes are refused instead
        // of failing here.
        client.DefaultRequestHeaders.Add("RequestVerificationToken", Regex.Match(page, "'RequestVerificationToken': '([^']+)'").Groups[1].Value);
        return client;
    }

    /// <summary>
    /// Returns the root element so tests can index the array or read properties directly.
    /// </summary>
    private static async Task<JsonElement> GetJsonAsync(HttpClient client, string path) =>
        JsonDocument.Parse(await client.GetStringAsync(path)).RootElement;

    [Fact]
    public async Task AdminFindsMcpSessionsInTheMenuAndOthersDoNot()
    {
        using var site = new TestSite();
        var menu = await (await SignInAsync(site)).GetStringAsync("/EPiServer/");
        Assert.Contains("<a href=\"/EPiServer/McpTools/OAuthClients\">MCP Sessions</a>", menu);

        // Adds a second user at index 1 to the site's live configuration, and the login that
        // follows accepts it; holding only the CmsEditors role, this user must not see the
        // sessions screen.
        var config = site.Site.Services.GetRequiredService<IConfiguration>();
        config["EPiServer:Users:1:Username"] = "editor";
        config["EPiServer:Users:1:Password"] = "editor-password";
        config["EPiServer:Users:1:Roles:0"] = "CmsEditors";
        var editor = await SignInAsync(site, "editor", "editor-password");
        Assert.DoesNotContain("MCP Sessions", await editor.GetStringAsync("/EPiServer/"));
        // An editor asking for the store is redirected to the login page instead of getting data.
        Assert.StartsWith("/util/login", (await editor.GetAsync(Store)).Headers.Location!.AbsolutePath);
    }

    [Fact]
    public async Task StorePagesAndSearchesSessionsAndListsClients()
    {
        using var site = new TestSite();
        var client = await OpenAdminPageAsync(site, sessions: 3);

        var request = new HttpRequestMessage(HttpMethod.Get, Store);
        // Asks for a single item, from index 1 to index 1 inclusive; Content-Range echoes that
        // span and the total of 3 sessions.
        request.Headers.Add("Range", "items=1-1");
        var response = await client.SendAsync(request);
        Assert.Equal("items 1-1/3", response.Content.Headers.GetValues("Content-Range").Single());
        var page = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        // All three sessions come from the same upstream user and client, so whichever item is on
        // the page shows the same username and client name.
        Assert.Equal("editor@example.com", page.EnumerateArray().Single().GetProperty("username").GetString());
        Assert.Equal("Example MCP client", page[0].GetProperty("clientName").GetString());

        // field chooses the column that the query searches: "editor" appears in the username but
        // not in the client name, so it matches 3 sessions and then 0.
        Assert.Equal(3, (await GetJsonAsync(client, Store + "?query=editor&field=user")).GetArrayLength());
        Assert.Equal(0, (await GetJsonAsync(client, Store + "?query=editor&field=client")).GetArrayLength());
        Assert.Equal(3, (await GetJsonAsync(client, Store + "?query=Example&field=client")).GetArrayLength());
        Assert.Equal(0, (await GetJsonAsync(client, Store + "?query=nobody&field=user")).GetArrayLength());

        // view=clients lists clients instead of sessions; every session here shares one client, so
        // there is a single entry.
        var clients = await GetJsonAsync(client, Store + "?view=clients");
        Assert.Equal(TestSite.ClientId, clients.EnumerateArray().Single().GetProperty("clientId").GetString());

        // '_' and '%' in a search are matched as themselves, not as wildcards.
        site.Idp.Services.GetRequiredService<IConfiguration>()["Users:0:Username"] = "john_doe";
        // A new code issued after the rename adds a fourth session, owned by john_doe.
        var mcpClient = site.CreateClient();
        await TestSite.RedeemCodeAsync(mcpClient, await site.GetCodeAsync(mcpClient, "john_doe"));
        // The only match is john_doe; if "_" were a wildcard for one character, it would match all
        // four usernames.
        Assert.Equal("john_doe", (await GetJsonAsync(client, Store + "?query=_&field=user")).EnumerateArray().Single().GetProperty("username").GetString());
        // %25 is the URL-encoded "%", which no username contains; as a wildcard it would match
        // every row.
        Assert.Equal(0, (await GetJsonAsync(client, Store + "?query=%25&field=user")).GetArrayLength());
    }

    [Fact]
    public async Task StoreRevokesASessionAClientAndAUser()
    {
        using var site = new TestSite();
        var client = await OpenAdminPageAsync(site, sessions: 2);
        var id = (await GetJsonAsync(client, Store))[0].GetProperty("sessionId").GetString();

        // The first delete answers 204; repeating it with the same id answers 404 with a
        // plain-text message, and one of the two sessions is left.
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync(Store + id)).StatusCode);
        var again = await client.DeleteAsync(Store + id);
        Assert.Equal(HttpStatusCode.NotFound, again.StatusCode);
        Assert.Equal("Session not found.", await again.Content.ReadAsStringAsync());
        Assert.Equal(1, (await GetJsonAsync(client, Store)).GetArrayLength());

        // RevokeClient removes every session of that client in one call, and this site has one
        // client, so the list empties.
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsJsonAsync(Store + "RevokeClient", new { ClientId = TestSite.ClientId })).StatusCode);
        Assert.Equal(0, (await GetJsonAsync(client, Store)).GetArrayLength());

        // Makes a new session for the same user; the client this returns is not used, because the
        // existing admin client already carries a token.
        await OpenAdminPageAsync(site, sessions: 1);
        var subjectId = (await GetJsonAsync(client, Store))[0].GetProperty("subjectId").GetString();
        Assert.Equal("00u-editor-1", subjectId);
        // RevokeUser removes the sessions by upstream subject id rather than by session id.
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsJsonAsync(Store + "RevokeUser", new { SubjectId = subjectId })).StatusCode);
        Assert.Equal(0, (await GetJsonAsync(client, Store)).GetArrayLength());
    }

    /// <summary>
    /// An empty JSON body leaves out the id that each bulk action needs, and each action answers
    /// 400 with its own plain-text message.
    /// </summary>
    [Theory]
    [InlineData("RevokeClient", "Client ID is required.")]
    [InlineData("RevokeUser", "Subject ID is required.")]
    public async Task StoreRefusesABulkRevokeWithoutItsId(string action, string message)
    {
        using var site = new TestSite();
        // With no sessions there is nothing to revoke, so the missing-id check is all that
        // answers.
        var response = await (await OpenAdminPageAsync(site, sessions: 0)).PostAsJsonAsync(Store + action, new { });
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal(message, await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task StoreRefusesARevokeWithoutTheAntiforgeryToken()
    {
        using var site = new TestSite();
        var client = await OpenAdminPageAsync(site, sessions: 1);
        var id = (await GetJsonAsync(client, Store))[0].GetProperty("sessionId").GetString();
        // Only the token header is removed and the sign-in stays, so the 400 comes from the
        // antiforgery check and the session is still listed.
        client.DefaultRequestHeaders.Remove("RequestVerificationToken");
        Assert.Equal(HttpStatusCode.BadRequest, (await client.DeleteAsync(Store + id)).StatusCode);
        Assert.Equal(1, (await GetJsonAsync(client, Store)).GetArrayLength());
    }
}
