/*
 * Walks the main flow of the embedded authorization server for the pre-registered client.
 * Authorize sends the browser upstream with the server's own client id, callback and a state of
 * its own. The callback hands back a code, the client's state and the issuer. The token endpoint
 * redeems that code once, checked by PKCE, for a signed access token and a refresh token that
 * rotates on use. The MCP endpoint accepts only tokens with the right issuer, audience and
 * lifetime. Upstream behaviour is steered by editing the Idp host's live configuration, for
 * example moving a user's instance entry elsewhere so that a callback or a refresh is denied.
 */
using System.Net;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.Authentication.EmbeddedAuthServer.Internal;
using Xunit;

namespace Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.Tests;

public class FlowTests
{
    [Fact]
    public async Task AuthorizeSendsThePreRegisteredClientToTheUpstreamProvider()
    {
        using var site = new TestSite();
        var response = await site.CreateClient().GetAsync(TestSite.AuthorizePath());
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        var location = response.Headers.Location!;
        // The upstream authorize request names the server's own registration and callback, not the
        // MCP client's.
        Assert.Equal("http://idp.test/v1/authorize", location.GetLeftPart(UriPartial.Path));
        var query = QueryHelpers.ParseQuery(location.Query);
        Assert.Equal("cms-example", query["client_id"]);
        Assert.Equal("https://localhost/_mcpauthz/callback", query["redirect_uri"]);
        // The state sent upstream differs from the client's; the callback test shows the client's
        // state is still handed back at the end.
        Assert.NotEqual("client-state", query["state"].ToString());
    }

    /// <summary>
    /// Each case swaps a single parameter in an otherwise valid request; the bad redirect URIs, on
    /// another port or another host, get a 400 body rather than a redirect to them.
    /// </summary>
    [Theory]
    [InlineData("client_id", "", "invalid_request")]
    [InlineData("response_type", "token", "unsupported_response_type")]
    [InlineData("code_challenge_method", "plain", "invalid_request")]
    [InlineData("code_challenge", "short", "invalid_request")]
    [InlineData("scope", "mcp:tools admin", "invalid_scope")]
    [InlineData("resource", "https://elsewhere/mcp", "invalid_target")]
    [InlineData("client_id", "unknown-client", "invalid_client")]
    [InlineData("redirect_uri", "http://127.0.0.1:9999/other", "invalid_request")]
    [InlineData("redirect_uri", "http://evil.example/callback", "invalid_request")]
    public async Task AuthorizeAnswersEachBadInputWithItsError(string name, string value, string error)
    {
        using var site = new TestSite();
        // The relative AuthorizePath is given a base so that Uri can parse its query, and the
        // values become string? for AddQueryString.
        var query = QueryHelpers.ParseQuery(new Uri("https://localhost" + TestSite.AuthorizePath()).Query)
            .ToDictionary(p => p.Key, p => (string?)p.Value.ToString());
        // Replaces the one parameter under test; an empty value is still sent, as client_id= with
        // nothing after it.
        query[name] = value;
        var response = await site.CreateClient().GetAsync(QueryHelpers.AddQueryString("/_mcpauthz/authorize", query));
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains($"\"error\":\"{error}\"", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task CallbackGivesTheClientACodeWithItsStateAndIssuer()
    {
        using var site = new TestSite();
        var client = site.CreateClient();
        var upstream = (await client.GetAsync(TestSite.AuthorizePath())).Headers.Location!;
        // SignInUpstreamAsync completes the upstream sign-in and returns the final redirect back
        // to the client.
        var redirect = await site.SignInUpstreamAsync(client, upstream);
        Assert.Equal(TestSite.RedirectUri, redirect.GetLeftPart(UriPartial.Path));
        var query = QueryHelpers.ParseQuery(redirect.Query);
        Assert.False(string.IsNullOrEmpty(query["code"]));
        Assert.Equal("client-state", query["state"]);
        // iss names the issuer, so the client can check which server sent the code.
        Assert.Equal("https://localhost/_mcpauthz", query["iss"]);
    }

    [Fact]
    public async Task CallbackPassesAnUpstreamDenialOnToTheClient()
    {
        using var site = new TestSite();
        var client = site.CreateClient();
        var upstream = (await client.GetAsync(TestSite.AuthorizePath())).Headers.Location!;
        // Passing "deny" makes the upstream refuse, and its error reaches the client together with
        // the client's state.
        var query = QueryHelpers.ParseQuery((await site.SignInUpstreamAsync(client, upstream, "deny")).Query);
        Assert.Equal("access_denied", query["error"]);
        Assert.Equal("client-state", query["state"]);
    }

    [Fact]
    public async Task CallbackDeniesAUserWithoutRolesForTheInstance()
    {
        using var site = new TestSite();
        // Moves the user's first instance entry to another instance id, so the user has no roles
        // for this instance and the callback denies access.
        site.Idp.Services.GetRequiredService<IConfiguration>()["Users:0:Instances:0:InstanceId"] = "other-instance";
        var client = site.CreateClient();
        var upstream = (await client.GetAsync(TestSite.AuthorizePath())).Headers.Location!;
        var query = QueryHelpers.ParseQuery((await site.SignInUpstreamAsync(client, upstream)).Query);
        Assert.Equal("access_denied", query["error"]);
    }

    [Fact]
    public async Task CodeGivesASignedAccessTokenOnceOnly()
    {
        using var site = new TestSite();
        var client = site.CreateClient();
        var code = await site.GetCodeAsync(client);
        var (response, body) = await TestSite.RedeemCodeAsync(client, code);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("Bearer", body.GetProperty("token_type").GetString());
        Assert.False(string.IsNullOrEmpty(body.GetProperty("refresh_token").GetString()));
        var token = new JsonWebToken(body.GetProperty("access_token").GetString());
        Assert.Equal("https://localhost/_mcpauthz", token.Issuer);
        // The single audience is the MCP resource URL, and the roles from upstream appear as role
        // claims.
        Assert.Equal("https://localhost/mcp", Assert.Single(token.Audiences));
        Assert.Equal("00u-editor-1", token.Subject);
        Assert.Contains(token.Claims, c => c.Type == "role" && c.Value == "CmsAdmins");

        // A second redemption of the same code is refused with invalid_grant.
        var (again, error) = await TestSite.RedeemCodeAsync(client, code);
        Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);
        Assert.Equal("invalid_grant", error.GetProperty("error").GetString());
    }

    /// <summary>
    /// One case uses the wrong PKCE verifier; the other keeps the verifier but changes the path of
    /// the redirect URI used at authorize. Both get invalid_grant.
    /// </summary>
    [Theory]
    [InlineData("wrong-verifier-0123456789-abcdefghijklmnopqrstuvwxyz", TestSite.RedirectUri)]
    [InlineData(TestSite.Verifier, "http://127.0.0.1:8765/other")]
    public async Task CodeIsRefusedOnAPkceOrRedirectUriMismatch(string verifier, string redirectUri)
    {
        using var site = new TestSite();
        var client = site.CreateClient();
        var (response, body) = await TestSite.RedeemCodeAsync(client, await site.GetCodeAsync(client), verifier, redirectUri);
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal("invalid_grant", body.GetProperty("error").GetString());
    }

    [Fact]
    public async Task RefreshRotatesTheTokenAndRefusesTheOldOne()
    {
        using var site = new TestSite();
        var client = site.CreateClient();
        var (_, first) = await TestSite.RedeemCodeAsync(client, await site.GetCodeAsync(client));
        var oldToken = first.GetProperty("refresh_token").GetString()!;
        // Refreshing issues a new refresh token; the old one is refused afterwards.
        var (response, refreshed) = await TestSite.RefreshAsync(client, oldToken);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.NotEqual(oldToken, refreshed.GetProperty("refresh_token").GetString());
        var refreshedToken = new JsonWebToken(refreshed.GetProperty("access_token").GetString());
        Assert.Equal("00u-editor-1", refreshedToken.Subject);
        // The refreshed access token keeps the subject and preferred_username of the first.
        Assert.Equal("editor@example.com", refreshedToken.GetPayloadValue<string>("preferred_username"));
        Assert.Equal(HttpStatusCode.BadRequest, (await TestSite.RefreshAsync(client, oldToken)).Response.StatusCode);
    }

    [Fact]
    public async Task RefreshIsDeniedWhenTheUserLostTheInstanceRoles()
    {
        using var site = new TestSite();
        var client = site.CreateClient();
        var (_, tokens) = await TestSite.RedeemCodeAsync(client, await site.GetCodeAsync(client));
        // The roles are taken away only after the tokens are issued, so the refusal shows that
        // refresh checks the user's current roles.
        site.Idp.Services.GetRequiredService<IConfiguration>()["Users:0:Instances:0:InstanceId"] = "other-instance";
        var (response, body) = await TestSite.RefreshAsync(client, tokens.GetProperty("refresh_token").GetString()!);
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal("invalid_grant", body.GetProperty("error").GetString());
    }

    [Fact]
    public async Task RevokedRefreshTokenIsRefused()
    {
        using var site = new TestSite();
        var client = site.CreateClient();
        var (_, tokens) = await TestSite.RedeemCodeAsync(client, await site.GetCodeAsync(client));
        var refreshToken = tokens.GetProperty("refresh_token").GetString()!;
        // Revocation names the token and its client_id and answers 200; a refresh with that token
        // is then refused.
        var revoke = await client.PostAsync("/_mcpauthz/revoke", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["token"] = refreshToken, ["client_id"] = TestSite.ClientId
        }));
        Assert.Equal(HttpStatusCode.OK, revoke.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await TestSite.RefreshAsync(client, refreshToken)).Response.StatusCode);
    }

    [Fact]
    public async Task McpToolsAnswerForTheTokenHolder()
    {
        using var site = new TestSite();
        var client = site.CreateClient();
        var (_, tokens) = await TestSite.RedeemCodeAsync(client, await site.GetCodeAsync(client));
        // The MCP client goes through the test server's HttpClient and sends the access token as a
        // bearer header on every request.
        var transport = new HttpClientTransport(new HttpClientTransportOptions
        {
            Endpoint = new Uri("https://localhost/mcp"),
            AdditionalHeaders = new Dictionary<string, string> { ["Authorization"] = "Bearer " + tokens.GetProperty("access_token").GetString() }
        }, client, null, false);
        await using var mcp = await McpClient.CreateAsync(transport);

        Assert.Contains(await mcp.ListToolsAsync(), t => t.Name == "whoami");
        var result = await mcp.CallToolAsync("whoami");
        var text = Assert.IsType<TextContentBlock>(Assert.Single(result.Content)).Text;
        // whoami reports the token's subject, name and roles, with the roles joined by commas in
        // this order.
        Assert.Equal("sub=00u-editor-1; name=editor@example.com; roles=CmsEditors,CmsAdmins", text);
    }

    /// <summary>
    /// The cases are a wrong audience, a wrong issuer, and a token that expired 10 minutes ago; all
    /// are signed with the site's own key, so only the check under test can reject them.
    /// </summary>
    [Theory]
    [InlineData("https://localhost/_mcpauthz", "https://other.test/mcp", 10)]
    [InlineData("https://other.test/_mcpauthz", "https://localhost/mcp", 10)]
    [InlineData("https://localhost/_mcpauthz", "https://localhost/mcp", -10)]
    public async Task McpRefusesATokenOfAnotherIssuerOrAudienceOrAnExpiredOne(string issuer, string audience, int expiresInMinutes)
    {
        using var site = new TestSite();
        var client = site.CreateClient();
        var token = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Issuer = issuer,
            Audience = audience,
            Claims = new Dictionary<string, object> { ["sub"] = "00u-editor-1", ["scope"] = "mcp:tools" },
            NotBefore = DateTime.UtcNow.AddMinutes(-30),
            IssuedAt = DateTime.UtcNow.AddMinutes(-30),
            Expires = DateTime.UtcNow.AddMinutes(expiresInMinutes),
            SigningCredentials = site.Site.Services.GetRequiredService<SigningCredentialsProvider>().GetSigningCredentials()
        });
        Assert.Equal(HttpStatusCode.Unauthorized, (await TestSite.PostMcpAsync(client, token)).StatusCode);
    }
}
