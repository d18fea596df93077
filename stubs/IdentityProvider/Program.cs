// Stand-in for the upstream identity provider the library signs users in through. It serves the
// endpoints the library calls: /v1/authorize (a sign-in form for users from settings), /v1/token
// (authorization_code with PKCE S256, and refresh_token), /v1/keys (JWKS) and /v1/permissions
// (each user's roles per CMS instance). Tokens are RS256 JWTs signed with a key made at start;
// codes and refresh tokens live in memory.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace IdentityProviderStandIn;

public class IdentityProviderProgram
{
    private sealed record PendingCode(string ClientId, string RedirectUri, string CodeChallenge, string Subject, DateTime ExpiresAt);

    public static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var app = builder.Build();

        var key = new RsaSecurityKey(RSA.Create(2048)) { KeyId = "stand-in-idp-key" };
        var codes = new ConcurrentDictionary<string, PendingCode>();
        var refreshTokens = new ConcurrentDictionary<string, (string ClientId, string Subject)>();
        var config = app.Configuration;
        string Issuer() => config["Issuer"]!.TrimEnd('/');
        IConfigurationSection? FindUser(Func<IConfigurationSection, bool> match) =>
            config.GetSection("Users").GetChildren().FirstOrDefault(match);
        IConfigurationSection? FindClient(string? clientId) =>
            config.GetSection("Clients").GetChildren().FirstOrDefault(c => c["ClientId"] == clientId);

        string Sign(Dictionary<string, object> claims, TimeSpan lifetime) => new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Issuer = Issuer(),
            Claims = claims,
            Expires = DateTime.UtcNow.Add(lifetime),
            SigningCredentials = new SigningCredentials(key, SecurityAlgorithms.RsaSha256)
        });

        static IResult InvalidGrant() => Results.Json(new { error = "invalid_grant" }, statusCode: 400);

        IResult IssueTokens(string clientId, IConfigurationSection user)
        {
            var refreshToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            refreshTokens[refreshToken] = (clientId, user["Subject"]!);
            return Results.Json(new Dictionary<string, object>
            {
                ["token_type"] = "Bearer",
                ["expires_in"] = 3600,
                ["access_token"] = Sign(new()
                {
                    ["sub"] = user["Subject"]!,
                    ["cid"] = clientId,
                    ["instance_permissions"] = Issuer() + "/v1/permissions"
                }, TimeSpan.FromHours(1)),
                ["id_token"] = Sign(new()
                {
                    ["sub"] = user["Subject"]!,
                    ["aud"] = clientId,
                    ["preferred_username"] = user["Username"]!
                }, TimeSpan.FromHours(1)),
                ["refresh_token"] = refreshToken
            });
        }

        app.MapGet("/v1/authorize", (HttpRequest request) =>
        {
            var q = request.Query;
            if (FindClient(q["client_id"]) is null || q["response_type"] != "code" || q["code_challenge_method"] != "S256"
                || string.IsNullOrEmpty(q["code_challenge"]) || !Uri.IsWellFormedUriString(q["redirect_uri"], UriKind.Absolute))
                return Results.BadRequest("invalid_request");

            var hidden = string.Concat(new[] { "client_id", "redirect_uri", "state", "code_challenge" }.Select(name =>
                $"<input type=\"hidden\" name=\"{name}\" value=\"{HtmlEncoder.Default.Encode(q[name].ToString())}\">"));
            return Results.Content(
                "<!DOCTYPE html><html><body><h1>Sign in</h1><form method=\"post\" action=\"/v1/authorize\">" + hidden +
                "<label>User <input name=\"username\"></label> <label>Password <input name=\"password\" type=\"password\"></label>" +
                " <button name=\"decision\" value=\"allow\">Sign in</button> <button name=\"decision\" value=\"deny\">Cancel</button></form></body></html>",
                "text/html");
        });

        app.MapPost("/v1/authorize", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var redirectUri = form["redirect_uri"].ToString();
            if (FindClient(form["client_id"]) is null || !Uri.IsWellFormedUriString(redirectUri, UriKind.Absolute))
                return Results.BadRequest("invalid_request");

            var separator = redirectUri.Contains('?') ? "&" : "?";
            var state = "&state=" + Uri.EscapeDataString(form["state"].ToString());
            if (form["decision"] == "deny")
                return Results.Redirect(redirectUri + separator + "error=access_denied" + state);

            var user = FindUser(u => u["Username"] == form["username"] && u["Password"] == form["password"]);
            if (user is null)
                return Results.Content("<!DOCTYPE html><html><body><p>Unknown user or wrong password.</p></body></html>", "text/html", statusCode: 401);

            var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            codes[code] = new PendingCode(form["client_id"]!, redirectUri, form["code_challenge"]!, user["Subject"]!, DateTime.UtcNow.AddMinutes(5));
            return Results.Redirect(redirectUri + separator + "code=" + code + state);
        });

        app.MapPost("/v1/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var clientId = form["client_id"].ToString();
            var client = FindClient(clientId);
            if (client is null || client["ClientSecret"] != form["client_secret"])
                return Results.Json(new { error = "invalid_client" }, statusCode: 401);

            switch (form["grant_type"].ToString())
            {
                case "authorization_code":
                    if (!codes.TryRemove(form["code"].ToString(), out var pending) || pending.ExpiresAt < DateTime.UtcNow
                        || pending.ClientId != clientId || pending.RedirectUri != form["redirect_uri"]
                        || Base64UrlEncoder.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString()))) != pending.CodeChallenge)
                        return InvalidGrant();
                    var codeUser = FindUser(u => u["Subject"] == pending.Subject);
                    return codeUser is null ? InvalidGrant() : IssueTokens(clientId, codeUser);

                case "refresh_token":
                    if (!refreshTokens.TryRemove(form["refresh_token"].ToString(), out var grant) || grant.ClientId != clientId)
                        return InvalidGrant();
                    var refreshUser = FindUser(u => u["Subject"] == grant.Subject);
                    return refreshUser is null ? InvalidGrant() : IssueTokens(clientId, refreshUser);

                default:
                    return Results.Json(new { error = "unsupported_grant_type" }, statusCode: 400);
            }
        });

        app.MapGet("/v1/keys", () =>
        {
            var parameters = key.Rsa.ExportParameters(false);
            return Results.Json(new
            {
                keys = new[]
                {
                    new { kty = "RSA", use = "sig", alg = "RS256", kid = key.KeyId, n = Base64UrlEncoder.Encode(parameters.Modulus), e = Base64UrlEncoder.Encode(parameters.Exponent) }
                }
            });
        });

        app.MapGet("/v1/permissions", async (HttpRequest request, string? instanceId) =>
        {
            var authorization = request.Headers.Authorization.ToString();
            var result = await new JsonWebTokenHandler().ValidateTokenAsync(
                authorization.StartsWith("Bearer ", StringComparison.Ordinal) ? authorization[7..] : "",
                new TokenValidationParameters { ValidIssuer = Issuer(), ValidateAudience = false, IssuerSigningKey = key });
            if (!result.IsValid)
                return Results.Unauthorized();

            var user = FindUser(u => u["Subject"] == (string)result.Claims["sub"]);
            var items = (user?.GetSection("Instances").GetChildren() ?? [])
                .Where(i => instanceId is null || string.Equals(i["InstanceId"], instanceId, StringComparison.OrdinalIgnoreCase))
                .Select(i => new
                {
                    InstanceId = i["InstanceId"],
                    Roles = i.GetSection("Roles").GetChildren().Select(r => new { Name = r.Value })
                });
            return Results.Json(new { items }, new System.Text.Json.JsonSerializerOptions());
        });

        app.Run();
    }
}
