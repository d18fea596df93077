/*
 * Acts as the upstream login for the embedded sign-in server, using TalroRia's authorization-code
 * flow. BuildAuthorizeUrl sends the browser to TalroRia. ExchangeCodeForIdentityAsync swaps the
 * returned code for tokens, checks the ID token against the cached signing keys, and loads the
 * user's roles for the configured instance. RevalidateIdentityAsync runs on each refresh: it
 * redeems the stored TalroRia refresh token and loads the roles again. Both paths build the same
 * kind of principal through BuildPrincipal, and any failure returns null, which denies the sign-in
 * or refresh.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Claims;
using Microsoft.Extensions.Logging;
using System.Text.Json.Serialization;
using EPiServer.OptimizelyIdentity;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.Authentication.EmbeddedAuthServer.Internal;

/// <summary>
/// Upstream identity provider backed by TalroRia (OAuth2 authorization-code flow).
/// Handles:
///  (a) Obtaining initial identity from an authorization code.
///  (b) Re-validating identity on every refresh (checks current instance permission scopes).
/// </summary>
internal sealed partial class TalroRiaIdentityProvider : IUpstreamIdentityProvider
{
    private readonly IOptions<OptimizelyIdentityOptions> _oidOptions;
    /// <summary>
    /// Read through CurrentValue, so a changed path prefix takes effect for the next callback
    /// without a restart, while the TalroRia settings come from the single IOptions value.
    /// </summary>
    private readonly IOptionsMonitor<EmbeddedAuthServerOptions> _authServerOptions;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IMemoryCache _cache;
    private readonly ILogger<TalroRiaIdentityProvider> _logger;

    public TalroRiaIdentityProvider(
        IOptions<OptimizelyIdentityOptions> oidOptions,
        IOptionsMonitor<EmbeddedAuthServerOptions> authServerOptions,
        IHttpClientFactory httpClientFactory,
        IMemoryCache cache,
        ILogger<TalroRiaIdentityProvider> logger)
    {
        _oidOptions = oidOptions;
        _authServerOptions = authServerOptions;
        _httpClientFactory = httpClientFactory;
        _cache = cache;
        _logger = logger;
    }

    /// <summary>
    /// Trailing slashes are trimmed first, so a prefix of "/oauth/" and one of "/oauth" both give
    /// "/oauth/callback".
    /// </summary>
    public string CallbackPath => _authServerOptions.CurrentValue.PathPrefix.TrimEnd('/') + "/callback";

    public string BuildAuthorizeUrl(UpstreamAuthorizeContext context)
    {
        var oid = _oidOptions.Value;
        // offline_access asks for the refresh token that RevalidateIdentityAsync later redeems,
        // and idx_instancepermissions asks for the instance_permissions claim that
        // ResolveInstanceRolesAsync reads.
        return $"{oid.Authority}/v1/authorize" +
               $"?client_id={Uri.EscapeDataString(oid.ClientId)}&response_type=code" +
               $"&scope={Uri.EscapeDataString("openid offline_access profile email idx_instancepermissions")}&redirect_uri={Uri.EscapeDataString(context.CallbackUri)}" +
               $"&state={Uri.EscapeDataString(context.SignedState)}&code_challenge={Uri.EscapeDataString(context.CodeChallenge)}" +
               $"&code_challenge_method={context.CodeChallengeMethod}";
    }

    public async Task<UpstreamIdentityResult?> ExchangeCodeForIdentityAsync(UpstreamCodeExchangeContext context, CancellationToken cancellationToken = default)
    {
        var oid = _oidOptions.Value;
        var httpClient = _httpClientFactory.CreateClient("TalroRiaBackchannel");

        var formParams = new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = context.Code,
            ["redirect_uri"] = context.CallbackUri,
            ["client_id"] = oid.ClientId,
            ["client_secret"] = oid.ClientSecret
        };
        // The PKCE verifier is sent only when the context carries one, so the token request must
        // match whether a code_challenge went into the authorize URL.
        if (!string.IsNullOrEmpty(context.CodeVerifier))
        {
            formParams["code_verifier"] = context.CodeVerifier;
        }

        var response = await httpClient.PostAsync(
            oid.Authority + "/v1/token",
            new FormUrlEncodedContent(formParams),
            cancellationToken);

        // A non-success status is logged with its numeric code and ends the sign-in, without
        // reading the response body.
        if (!response.IsSuccessStatusCode)
        {
            LogTokenExchangeFailed((int)response.StatusCode);
            return null;
        }

        var talroRiaTokens = await response.Content.ReadFromJsonAsync<TalroRiaTokenResponse>(cancellationToken);
        // Without an ID token there is no signed identity to check, so the response is treated as
        // invalid even if it holds an access token.
        if (talroRiaTokens is null || string.IsNullOrEmpty(talroRiaTokens.IdToken))
        {
            LogInvalidTokenResponse();
            return null;
        }

        // Validate the TalroRia ID token using the published JWKS
        var handler = new JsonWebTokenHandler { MapInboundClaims = false };
        IList<SecurityKey> signingKeys;
        try
        {
            // Any failure while fetching or parsing the key set is caught and turned into a denied
            // sign-in, not an exception.
            signingKeys = await GetTalroRiaSigningKeysAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            LogJwksFetchFailed(ex);
            return null;
        }

        // The issuer must equal the configured Authority string exactly, and the audience must be
        // this client's ID.
        var validationResult = await handler.ValidateTokenAsync(talroRiaTokens.IdToken, new TokenValidationParameters
        {
            ValidateIssuer = true,
            ValidIssuer = oid.Authority,
            ValidateAudience = true,
            ValidAudience = oid.ClientId,
            ValidateLifetime = true,
            ValidateIssuerSigningKey = true,
            IssuerSigningKeys = signingKeys
        });
        if (!validationResult.IsValid)
        {
            LogIdTokenValidationFailed();
            return null;
        }

        // The handler returns a JsonWebToken, so the cast gives direct access to payload claims.
        var jwt = (JsonWebToken)validationResult.SecurityToken;
        var sub = jwt.GetPayloadValue<string>("sub");
        // preferred_username is optional; when it is absent the principal simply has no such
        // claim.
        var preferredUsername = jwt.TryGetPayloadValue<string>("preferred_username", out var pu) ? pu : null;

        if (string.IsNullOrEmpty(sub))
        {
            LogSubjectNotFound();
            return null;
        }

        // Roles come from the access token, not the ID token, because only the access token
        // carries the permissions endpoint.
        var roles = await ResolveInstanceRolesAsync(httpClient, talroRiaTokens.AccessToken, oid.InstanceId, cancellationToken);
        if (roles is null)
        {
            return null; // no access to this instance
        }

        // The TalroRia refresh token is passed back to the caller to be stored, since
        // RevalidateIdentityAsync needs it on every later refresh.
        return new UpstreamIdentityResult(BuildPrincipal(sub, preferredUsername, roles), talroRiaTokens.RefreshToken);
    }

    public async Task<UpstreamRevalidationResult?> RevalidateIdentityAsync(UpstreamRevalidationContext context, CancellationToken cancellationToken = default)
    {
        // The refresh token is checked before any network call, so a session that lacks one fails
        // quickly.
        if (string.IsNullOrEmpty(context.UpstreamRefreshToken))
        {
            LogMissingUpstreamRefreshToken();
            return null; // no TalroRia refresh token → deny
        }

        var oid = _oidOptions.Value;
        var httpClient = _httpClientFactory.CreateClient("TalroRiaBackchannel");

        var formParams = new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = context.UpstreamRefreshToken,
            ["client_id"] = oid.ClientId,
            ["client_secret"] = oid.ClientSecret
        };

        var response = await httpClient.PostAsync(
            oid.Authority + "/v1/token",
            new FormUrlEncodedContent(formParams),
            cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            LogUpstreamRefreshFailed((int)response.StatusCode);
            return null; // upstream refresh failed → deny
        }

        var talroRiaTokens = await response.Content.ReadFromJsonAsync<TalroRiaTokenResponse>(cancellationToken);
        // Only the access token is required here, since roles are taken from it and the subject is
        // kept from the current principal.
        if (talroRiaTokens is null || string.IsNullOrEmpty(talroRiaTokens.AccessToken))
        {
            LogInvalidTokenResponse();
            return null;
        }

        var roles = await ResolveInstanceRolesAsync(httpClient, talroRiaTokens.AccessToken, oid.InstanceId, cancellationToken);
        if (roles is null)
        {
            return null; // user no longer has access to this instance
        }

        // The subject comes from the existing principal, which keeps the user id the same across
        // refreshes.
        var subClaim = context.CurrentPrincipal.FindFirst("sub")?.Value;
        if (string.IsNullOrEmpty(subClaim))
        {
            LogMissingSubjectClaim();
            return null;
        }

        // preferred_username is kept from the current principal, so the refreshed principal still
        // names the user. The newly issued refresh token is returned so the caller can replace the
        // stored one.
        return new UpstreamRevalidationResult(
            BuildPrincipal(subClaim, context.CurrentPrincipal.FindFirst("preferred_username")?.Value, roles), talroRiaTokens.RefreshToken);
    }

    /// <summary>
    /// Fetches (and caches for one hour) the TalroRia JWKS signing keys at {authority}/v1/keys.
    /// </summary>
    private async Task<IList<SecurityKey>> GetTalroRiaSigningKeysAsync(CancellationToken cancellationToken)
    {
        // The cache holds one fixed key shared by all calls on this cache, and Set with a TimeSpan
        // expires the entry one hour after it is written, whatever the read activity.
        const string cacheKey = "talroria-signing-keys";
        if (_cache.TryGetValue<IList<SecurityKey>>(cacheKey, out var cached))
        {
            return cached!;
        }

        var authority = _oidOptions.Value.Authority;
        var http = _httpClientFactory.CreateClient("TalroRiaBackchannel");
        var jwks = await http.GetStringAsync(authority + "/v1/keys", cancellationToken);
        // Only keys that JsonWebKeySet can turn into signing keys are returned, and the ID token
        // is checked against all of them.
        var keySet = new JsonWebKeySet(jwks);
        var keys = keySet.GetSigningKeys();
        _cache.Set(cacheKey, keys, TimeSpan.FromHours(1));
        return keys;
    }

    /// <summary>
    /// Resolves the user's roles on the configured TalroRia instance by querying the
    /// permissions endpoint carried in the access token's <c>instance_permissions</c> claim
    /// (present when the <c>idx_instancepermissions</c> scope is requested at authorization time).
    /// Returns null if the user has no access to the instance.
    /// </summary>
    private async Task<List<string>?> ResolveInstanceRolesAsync(
        HttpClient httpClient,
        string accessToken,
        string instanceId,
        CancellationToken cancellationToken)
    {
        JsonWebToken jwt;
        try
        {
            // Only the token's structure is parsed here so its claims can be read; a malformed
            // string raises ArgumentException, which is caught and logged.
            jwt = new JsonWebToken(accessToken);
        }
        catch (ArgumentException)
        {
            LogInvalidAccessTokenFormat();
            return null;
        }

        var permissionsEndpoint = jwt.Claims.FirstOrDefault(c => c.Type == "instance_permissions")?.Value;
        if (string.IsNullOrEmpty(permissionsEndpoint))
        {
            LogMissingInstancePermissionsClaim();
            return null;
        }

        // The instance id and a size of 200 are added as query parameters to the endpoint taken
        // from the claim.
        var permUrl = permissionsEndpoint + "?instanceId=" + instanceId + "&size=200";

        using var request = new HttpRequestMessage(HttpMethod.Get, permUrl);
        // The same access token is sent as the bearer credential to the permissions endpoint.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        var response = await httpClient.SendAsync(request, cancellationToken);
        // Any non-success status counts as no access, so an endpoint failure denies the user
        // instead of throwing.
        if (!response.IsSuccessStatusCode)
        {
            LogInstancePermissionsRequestFailed((int)response.StatusCode);
            return null; // treat as no access
        }

        var collection = await response.Content.ReadFromJsonAsync<InstancePermissionsCollection>(cancellationToken);
        // The configured instance is matched case-insensitively, so a GUID written in upper or
        // lower case still matches. A null collection or null items list also yields null here.
        var permissions = collection?.Items?.FirstOrDefault(x => string.Equals(x.InstanceId, instanceId, StringComparison.OrdinalIgnoreCase));
        if (permissions is null)
        {
            LogNoAccessToInstance(instanceId);
            return null; // user does not have access to this instance
        }

        // Roles with null or empty names are dropped. A matching instance whose roles are all
        // unnamed gives an empty list; that list is not null, so both callers go on to build a
        // principal.
        return permissions.Roles
                         .Where(r => !string.IsNullOrEmpty(r.Name))
                         .Select(r => r.Name!)
                         .ToList();
    }

    /// <summary>
    /// The principal uses the short claim types sub, preferred_username and role, plus one role
    /// claim per entry. For roles ["Editor","Administrator"] it holds three claims besides any
    /// username.
    /// </summary>
    private static ClaimsPrincipal BuildPrincipal(string sub, string? preferredUsername, List<string> roles)
    {
        var claims = new List<Claim> { new("sub", sub) };

        if (!string.IsNullOrEmpty(preferredUsername))
        {
            claims.Add(new("preferred_username", preferredUsername));
        }

        foreach (var role in roles)
        {
            claims.Add(new("role", role));
        }

        // A non-empty authentication type makes the identity report IsAuthenticated as true.
        return new(new ClaimsIdentity(claims, "TalroRia"));
    }

    /// <summary>
    /// Maps the snake_case fields of the TalroRia token endpoint's JSON reply.
    /// </summary>
    private sealed class TalroRiaTokenResponse
    {
        [JsonPropertyName("access_token")] public string? AccessToken { get; set; }
        [JsonPropertyName("id_token")] public string? IdToken { get; set; }
        [JsonPropertyName("token_type")] public string? TokenType { get; set; }
        [JsonPropertyName("refresh_token")] public string? RefreshToken { get; set; }
    }

    // Matches OID2's RoleInformation JSON shape: {"InstanceId":"<guid>","Roles":[{"Name":"Administrator"}, ...]}
    private sealed class InstancePermissionsCollection
    {
        /// <summary>
        /// Defaults to an empty sequence, so a reply without an items property gives no match
        /// instead of a null dereference.
        /// </summary>
        [JsonPropertyName("items")] public IEnumerable<InstancePermissions> Items { get; set; } = [];
    }

    private sealed class InstancePermissions
    {
        /// <summary>
        /// These property names are PascalCase, unlike the lowercase items wrapper, and each must
        /// match the JSON exactly.
        /// </summary>
        [JsonPropertyName("InstanceId")] public string? InstanceId { get; set; }
        [JsonPropertyName("Roles")] public IEnumerable<InstanceRole> Roles { get; set; } = [];
    }

    private sealed class InstanceRole
    {
        [JsonPropertyName("Name")] public string? Name { get; set; }
    }

    /// <summary>
    /// The LoggerMessage attribute has these partial methods filled in by the logging source
    /// generator, which is why the class is declared partial. All of them log at Warning level.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "TalroRia token exchange failed with status {StatusCode}.")]
    private partial void LogTokenExchangeFailed(int statusCode);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Invalid response from TalroRia token endpoint.")]
    private partial void LogInvalidTokenResponse();

    [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to fetch TalroRia JWKS signing keys.")]
    private partial void LogJwksFetchFailed(Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "TalroRia ID token signature validation failed.")]
    private partial void LogIdTokenValidationFailed();

    [LoggerMessage(Level = LogLevel.Warning, Message = "Subject ('sub') claim not found in TalroRia ID token.")]
    private partial void LogSubjectNotFound();

    [LoggerMessage(Level = LogLevel.Warning, Message = "TalroRia access token has invalid format.")]
    private partial void LogInvalidAccessTokenFormat();

    [LoggerMessage(Level = LogLevel.Warning, Message = "TalroRia access token missing 'instance_permissions' claim.")]
    private partial void LogMissingInstancePermissionsClaim();

    [LoggerMessage(Level = LogLevel.Warning, Message = "Instance permissions request failed with status {StatusCode}.")]
    private partial void LogInstancePermissionsRequestFailed(int statusCode);

    [LoggerMessage(Level = LogLevel.Warning, Message = "User has no access to instance '{InstanceId}'.")]
    private partial void LogNoAccessToInstance(string instanceId);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Upstream refresh token is missing, cannot re-validate identity.")]
    private partial void LogMissingUpstreamRefreshToken();

    [LoggerMessage(Level = LogLevel.Warning, Message = "TalroRia upstream token refresh failed with status {StatusCode}.")]
    private partial void LogUpstreamRefreshFailed(int statusCode);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Current principal is missing 'sub' claim during identity re-validation.")]
    private partial void LogMissingSubjectClaim();
}
