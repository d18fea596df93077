/*
 * Maps and implements the HTTP endpoints of an OAuth authorization server that hands user sign-in
 * to an upstream identity provider. An authorize request is validated, packed into an
 * AuthorizationState and signed by HmacStateService. It is then sent to the upstream login page
 * or, for clients whose client_id is a metadata-document URL, to a consent page. The upstream
 * callback verifies that state, exchanges the upstream code for a principal, and stores a hashed
 * code carrying the client's PKCE challenge and serialized claims. The token endpoint redeems that
 * code or a refresh token through IOAuthStateStore, mints a JWT via JwtMintingService, and stores
 * a new hashed refresh token holding the upstream refresh token encrypted with Data Protection.
 * Revocation, a JWKS document and RFC 8414 metadata complete the set, and most routes share the
 * prefix from EmbeddedAuthServerOptions.
 */
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using EPiServer.Shell.Modules;

namespace Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.Authentication.EmbeddedAuthServer.Internal;

/// <summary>
/// Minimal API endpoints for the embedded OAuth Authorization Server.
/// </summary>
internal static class OAuthEndpoints
{
    /// <summary>
    /// These arrays feed the metadata document, but only ScopesSupported is also enforced, in
    /// HandleAuthorize; the grant type, response type, challenge method and auth method checks are
    /// written out in the handlers, so a change here must be matched there.
    /// </summary>
    private static readonly string[] GrantTypesSupported = ["authorization_code", "refresh_token"];
    private static readonly string[] ResponseTypesSupported = ["code"];
    private static readonly string[] CodeChallengeMethodsSupported = ["S256"];
    private static readonly string[] TokenEndpointAuthMethodsSupported = ["none"];
    private static readonly string[] ScopesSupported = ["mcp:tools"];

    /// <summary>
    /// Maps the embedded auth server endpoints.
    /// </summary>
    public static IEndpointRouteBuilder MapEmbeddedAuthEndpoints(this IEndpointRouteBuilder endpoints)
    {
        // Resolved from the root provider only to read CallbackPath for route registration; the
        // handlers receive their own instance through parameter injection.
        var provider = endpoints.ServiceProvider.GetRequiredService<IUpstreamIdentityProvider>();
        var monitorForPrefix = endpoints.ServiceProvider.GetRequiredService<IOptionsMonitor<EmbeddedAuthServerOptions>>();
        // The prefix is read once here, so routes stay where they were mapped even if options
        // change later, while handlers read CurrentValue per request. Trimming stops a trailing
        // slash from doubling: "/oauth/" gives "/oauth/authorize".
        var prefix = monitorForPrefix.CurrentValue.PathPrefix.TrimEnd('/');

        endpoints.MapGet(prefix + "/authorize", HandleAuthorize)
            .AddEndpointFilter<RequireHttpsFilter>();

        // The callback route is the provider's own path, not under the prefix; HandleAuthorize and
        // HandleCallback rebuild the absolute callback URI from the same CallbackPath, so route,
        // authorize URL and code exchange stay consistent.
        endpoints.MapGet(provider.CallbackPath, HandleCallback)
            .AddEndpointFilter<RequireHttpsFilter>();

        endpoints.MapPost(prefix + "/token", HandleToken)
            .AddEndpointFilter<RequireHttpsFilter>();

        endpoints.MapGet(prefix + "/jwks.json", HandleJwks)
            .AddEndpointFilter<RequireHttpsFilter>();

        endpoints.MapPost(prefix + "/revoke", HandleRevoke)
            .AddEndpointFilter<RequireHttpsFilter>();

        // With prefix "/oauth" the metadata is served both at
        // "/oauth/.well-known/oauth-authorization-server" and, through the next mapping, at
        // "/.well-known/oauth-authorization-server/oauth".
        endpoints.MapGet(prefix + "/.well-known/oauth-authorization-server", HandleMetadata)
            .AddEndpointFilter<RequireHttpsFilter>();

        // Also serve AS metadata at the origin root, as required by RFC 8414 §3
        // when the issuer URL contains a path component.
        endpoints.MapGet("/.well-known/oauth-authorization-server" + prefix, HandleMetadata)
            .AddEndpointFilter<RequireHttpsFilter>();

        return endpoints;
    }

    /// <summary>
    /// GET {prefix}/authorize
    /// Redirects the user to the upstream login page (or the consent page for metadata-document
    /// clients) passing a signed HMAC state token.
    /// </summary>
    private static async Task<IResult> HandleAuthorize(
        HttpContext httpContext,
        HmacStateService hmacStateService,
        IUpstreamIdentityProvider provider,
        IClientIdMetadataResolver cimdResolver,
        IRedirectUriValidator redirectUriValidator,
        IOptionsMonitor<EmbeddedAuthServerOptions> optionsMonitor)
    {
        // A missing query parameter becomes an empty string through ToString, which is why the
        // checks below use IsNullOrEmpty rather than null tests.
        var query = httpContext.Request.Query;
        var clientId = query["client_id"].ToString();
        var redirectUri = query["redirect_uri"].ToString();
        var codeChallenge = query["code_challenge"].ToString();
        var codeChallengeMethod = query["code_challenge_method"].ToString();
        var responseType = query["response_type"].ToString();
        var state = query["state"].ToString();
        var resource = query["resource"].ToString();
        var scope = query["scope"].ToString();

        // Validate client_id
        if (string.IsNullOrEmpty(clientId))
        {
            // Every failure in this handler answers with a 400 JSON body instead of redirecting to
            // the client, because the redirect URI is only proven to belong to the client near the
            // end.
            return Results.BadRequest(new OAuthError("invalid_request", "client_id is required."));
        }

        // Validate response_type
        if (responseType != "code")
        {
            return Results.BadRequest(new OAuthError("unsupported_response_type", "Only 'code' is supported."));
        }

        // Validate PKCE: MUST require PKCE for public clients (MCP requirement)
        if (string.IsNullOrEmpty(codeChallenge) || codeChallengeMethod != "S256")
        {
            // S256 is the only accepted method; "plain" or an absent method is rejected even when
            // a challenge is present.
            return Results.BadRequest(new OAuthError("invalid_request", "PKCE with S256 is required."));
        }

        // Validate scope: if the client requests scopes, every requested scope MUST be one this server supports
        if (!string.IsNullOrEmpty(scope))
        {
            // Scopes are space separated and repeated spaces are ignored: "mcp:tools  mcp:tools"
            // passes, "mcp:tools admin" fails on "admin". An absent scope is allowed, and the
            // scope is not carried into the state.
            foreach (var requestedScope in scope.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                if (!ScopesSupported.Contains(requestedScope))
                {
                    return Results.BadRequest(new OAuthError("invalid_scope", $"Unsupported scope: '{requestedScope}'. Supported scopes: {string.Join(" ", ScopesSupported)}."));
                }
            }
        }

        // Validate resource indicator (RFC 8707): if provided, it MUST match this server's audience
        if (!string.IsNullOrEmpty(resource))
        {
            // The expected audience is derived from the incoming request and compared ordinally,
            // so case and a trailing slash both matter.
            var expectedAudience = optionsMonitor.CurrentValue.GetAudience(httpContext.Request);
            if (!string.Equals(resource, expectedAudience, StringComparison.Ordinal))
            {
                return Results.BadRequest(new OAuthError("invalid_target", "The resource parameter does not match this server."));
            }
        }

        // Validate the S256 challenge is exactly 43 base64url characters
        if (!IsValidCodeChallenge(codeChallenge))
        {
            // A SHA-256 digest is 32 bytes, which base64url-encodes to 43 characters without
            // padding, so any other length cannot be an S256 challenge.
            return Results.BadRequest(new OAuthError("invalid_request", "code_challenge must be a 43-character base64url string (S256 hash)."));
        }

        // clientUri is only set for metadata-document clients, and isCimd later selects the
        // consent-page redirect instead of the upstream one.
        string? clientUri = null;
        var isCimd = false;
        string clientName;

        // A client_id that is an HTTPS URL with a path is treated as a metadata-document client;
        // anything else must match a pre-registered client exactly.
        if (IsClientIdMetadataDocumentUrl(clientId))
        {
            if (!optionsMonitor.CurrentValue.EnableClientIdMetadataDocuments)
            {
                return Results.BadRequest(new OAuthError("invalid_client", "Client ID Metadata Documents are not enabled on this server."));
            }

            ResolvedClientMetadata resolved;
            try
            {
                // Resolution failures surface as ClientIdMetadataException, whose message becomes
                // the error description; other exception types are not caught here.
                resolved = await cimdResolver.ResolveAsync(clientId, httpContext.RequestAborted);
            }
            catch (ClientIdMetadataException ex)
            {
                return Results.BadRequest(new OAuthError("invalid_client", ex.Message));
            }

            // The display name falls back to the client_id URL when the document supplies none.
            clientName = resolved.ClientName ?? clientId;
            clientUri = resolved.ClientUri;
            isCimd = true;

            // CIMD clients do not have their redirect URIs pre-registered ahead of time,
            // so when the request omits redirect_uri (which RFC 6749 permits) we have to
            // pick one as the request — but only if the choice is unambiguous. With multiple
            // registered URIs the client must say which one it wants, otherwise the code
            // would be issued to whichever URI the server happened to define first.
            if (string.IsNullOrEmpty(redirectUri))
            {
                if (resolved.RedirectUris.Count == 1)
                {
                    redirectUri = resolved.RedirectUris[0];
                }
                else
                {
                    return Results.BadRequest(new OAuthError("invalid_request", "redirect_uri is required when the client has multiple registered redirect URIs."));
                }
            }

            // The null-forgiving operator holds because redirectUri is either non-empty from the
            // query or was just filled from the single registered URI.
            if (!ValidateRedirectUri(redirectUri!, resolved.RedirectUris, clientId, clientName, redirectUriValidator))
            {
                return Results.BadRequest(new OAuthError("invalid_request", "redirect_uri does not match any registered redirect URI in the client metadata document."));
            }
        }
        else
        {
            // Lookup is ordinal and case sensitive; if options list the same ClientId twice, the
            // first entry wins.
            var preRegisteredClient = optionsMonitor.CurrentValue.PreRegisteredClients
                .FirstOrDefault(c => string.Equals(c.ClientId, clientId, StringComparison.Ordinal));

            if (preRegisteredClient is null)
            {
                return Results.BadRequest(new OAuthError("invalid_client", "Unknown client_id."));
            }

            clientName = preRegisteredClient.ClientName ?? clientId;

            // Pre-registered clients are provisioned ahead of time with a known set of redirect
            // URIs, so only a client that registered exactly one may omit redirect_uri.
            if (string.IsNullOrEmpty(redirectUri))
            {
                if (preRegisteredClient.RedirectUris.Count == 1)
                {
                    redirectUri = preRegisteredClient.RedirectUris[0];
                }
                else
                {
                    return Results.BadRequest(new OAuthError("invalid_request", "redirect_uri is required when the client has multiple registered redirect URIs."));
                }
            }

            // Same scheme, fragment and validator checks as the metadata-document branch, against
            // the URIs configured in options.
            if (!ValidateRedirectUri(redirectUri!, preRegisteredClient.RedirectUris, clientId, clientName, redirectUriValidator))
            {
                return Results.BadRequest(new OAuthError("invalid_request", "redirect_uri does not match any registered redirect URI."));
            }
        }

        // Generate a random secret to use as the TalroRia PKCE verifier.
        var talroRiaVerifierBytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        // 32 random bytes base64-encode to 44 characters with one '=' pad; trimming it and mapping
        // '+' and '/' to '-' and '_' gives a 43-character base64url verifier, the minimum PKCE
        // length.
        var talroRiaCodeVerifier = Convert.ToBase64String(talroRiaVerifierBytes)
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

        // Compute the S256 challenge to send to TalroRia on the authorize URL.
        var upstreamChallenge = ComputeS256Challenge(talroRiaCodeVerifier);

        // The callback reads everything about this request back out of this state: redirect URI,
        // original state, the client's challenge and the upstream verifier.
        var authState = new AuthorizationState
        {
            ClientId = clientId,
            RedirectUri = redirectUri!,
            CodeChallenge = codeChallenge,
            CodeChallengeMethod = codeChallengeMethod,
            OriginalState = state,
            TalroRiaCodeVerifier = talroRiaCodeVerifier,
            ClientName = clientName,
            ClientUri = clientUri,
            IsCimdClient = isCimd
        };

        // The signed value is URL-escaped for the consent URL below; on the upstream path it is
        // passed to BuildAuthorizeUrl as is.
        var signedState = await hmacStateService.CreateStateAsync(authState, httpContext.RequestAborted);

        if (isCimd)
        {
            // Metadata-document clients are sent to a consent page with the signed state as its
            // only parameter; the upstream challenge computed above is not used in this branch.
            var consentPath = ResolveConsentPath(httpContext);
            var consentUrl = $"{optionsMonitor.CurrentValue.GetBaseUrl(httpContext.Request)}/{consentPath}?state={Uri.EscapeDataString(signedState)}";
            return Results.Redirect(consentUrl);
        }

        // The base is BaseUrl when set, else the current request's scheme and host, as for the
        // issuer.
        var callbackUri = $"{optionsMonitor.CurrentValue.GetBaseUrl(httpContext.Request)}{provider.CallbackPath}";

        var authorizeUrl = provider.BuildAuthorizeUrl(new UpstreamAuthorizeContext
        {
            CallbackUri = callbackUri,
            SignedState = signedState,
            CodeChallenge = upstreamChallenge,
            CodeChallengeMethod = "S256",
            ClientId = clientId,
            ClientName = clientName
        });

        return Results.Redirect(authorizeUrl);
    }

    /// <summary>
    /// Determines whether the client_id is an HTTPS URL with a non-root path component,
    /// per draft-ietf-oauth-client-id-metadata-document §3.
    /// </summary>
    private static bool IsClientIdMetadataDocumentUrl(string clientId)
    {
        return Uri.TryCreate(clientId, UriKind.Absolute, out var uri)
            && string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase)
            && uri.AbsolutePath.Length > 1;
    }

    /// <summary>
    /// Validates a submitted redirect URI against the client's registered URIs. Only absolute
    /// HTTPS URIs, or HTTP URIs pointing at a loopback address, without a fragment are accepted;
    /// matching against the registered URIs is delegated to the registered
    /// <see cref="IRedirectUriValidator"/>.
    /// </summary>
    private static bool ValidateRedirectUri(
        string requestedUri,
        List<string> registeredUris,
        string clientId,
        string clientName,
        IRedirectUriValidator validator)
    {
        // Relative or unparsable values are rejected before any registered URI is consulted.
        if (!Uri.TryCreate(requestedUri, UriKind.Absolute, out var parsed))
        {
            return false;
        }

        // A non-empty Fragment means the URI contained "#..."; such URIs are refused outright.
        if (!string.IsNullOrEmpty(parsed.Fragment))
        {
            return false;
        }

        // The loopback result is computed once and used both for the scheme rule below and as
        // IsLoopback in the validator context.
        var isLoopback = DefaultRedirectUriValidator.IsLoopbackUri(requestedUri);

        // Plain HTTP is only allowed for loopback targets; any scheme other than http and https,
        // including custom app schemes, is refused.
        if (string.Equals(parsed.Scheme, "http", StringComparison.OrdinalIgnoreCase))
        {
            if (!isLoopback)
            {
                return false;
            }
        }
        else if (!string.Equals(parsed.Scheme, "https", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The request passes when the validator accepts it against at least one registered URI; an
        // empty registration list makes Any return false.
        return registeredUris.Any(registered => validator.IsValid(new RedirectUriValidationContext
        {
            RequestedUri = requestedUri,
            RegisteredUri = registered,
            ClientId = clientId,
            ClientName = clientName,
            IsLoopback = isLoopback
        }));
    }

    /// <summary>
    /// GET on the upstream provider's callback path.
    /// Receives the upstream provider's callback with the authorization code, verifies
    /// the signed state, exchanges the code for identity claims, issues our own
    /// authorization code, and redirects back to the MCP client.
    /// </summary>
    private static async Task<IResult> HandleCallback(
        HttpContext httpContext,
        HmacStateService hmacStateService,
        IUpstreamIdentityProvider provider,
        IOAuthStateStore store,
        IOptionsMonitor<EmbeddedAuthServerOptions> optionsMonitor)
    {
        var query = httpContext.Request.Query;
        var state = query["state"].ToString();

        // Without a verified state there is no vetted redirect URI, so missing or bad state
        // returns 400 directly instead of redirecting back to the client.
        if (string.IsNullOrEmpty(state))
        {
            return Results.BadRequest(new OAuthError("invalid_request", "Missing state parameter."));
        }

        // Verify and decode the signed state token
        var authState = await hmacStateService.VerifyStateAsync(state, httpContext.RequestAborted);

        if (authState is null)
        {
            return Results.BadRequest(new OAuthError("invalid_request", "Invalid or expired state parameter."));
        }

        // RFC 9207: add iss to all authorization responses for mix-up attack prevention
        var issuer = optionsMonitor.CurrentValue.GetIssuer(httpContext.Request);

        // Check for error from upstream provider
        var upstreamError = query["error"].ToString();
        // An upstream error is forwarded to the client's redirect URI with the upstream error code
        // and description unchanged, plus the client's original state and iss.
        if (!string.IsNullOrEmpty(upstreamError))
        {
            var errorDescription = query["error_description"].ToString();
            return RedirectWithError(authState.RedirectUri, upstreamError, errorDescription, authState.OriginalState, issuer);
        }

        // Extract the authorization code from the upstream provider
        var code = query["code"].ToString();
        if (string.IsNullOrEmpty(code))
        {
            return RedirectWithError(authState.RedirectUri, "server_error", "Missing authorization code from upstream provider.", authState.OriginalState, issuer);
        }

        // Exchange the code for identity claims with the upstream provider
        var callbackUri = $"{optionsMonitor.CurrentValue.GetBaseUrl(httpContext.Request)}{provider.CallbackPath}";

        UpstreamIdentityResult? identityResult;
        try
        {
            // The exchange uses the same callback URI and the verifier whose challenge went
            // upstream in HandleAuthorize; a missing verifier is sent as an empty string.
            identityResult = await provider.ExchangeCodeForIdentityAsync(new UpstreamCodeExchangeContext
            {
                Code = code,
                CallbackUri = callbackUri,
                CodeVerifier = authState.TalroRiaCodeVerifier ?? "",
                ClientId = authState.ClientId,
                ClientName = authState.ClientName
            }, httpContext.RequestAborted);
        }
        catch (Exception ex)
        {
            // Any exception is logged and turned into a server_error redirect, so the client still
            // receives an authorization response.
            httpContext.RequestServices.GetRequiredService<ILoggerFactory>()
                .CreateLogger(typeof(OAuthEndpoints))
                .LogWarning(ex, "Upstream code exchange failed with exception.");
            return RedirectWithError(authState.RedirectUri, "server_error", "Failed to exchange authorization code with upstream provider.", authState.OriginalState, issuer);
        }

        // A null result, unlike an exception, is reported as access_denied.
        if (identityResult is null)
        {
            return RedirectWithError(authState.RedirectUri, "access_denied", "User does not have access to this CMS instance.", authState.OriginalState, issuer);
        }

        // Encrypt the upstream refresh token before storing it alongside our authorization code
        string? encryptedUpstreamRefreshToken = null;
        // This purpose string must match the one HandleRefreshTokenGrant uses to unprotect, or
        // decryption fails there and the refresh is refused.
        if (!string.IsNullOrEmpty(identityResult.UpstreamRefreshToken))
        {
            var dataProtectionProvider = httpContext.RequestServices.GetRequiredService<IDataProtectionProvider>();
            var protector = dataProtectionProvider.CreateProtector("EmbeddedAuthServer.UpstreamRefreshToken");
            encryptedUpstreamRefreshToken = protector.Protect(identityResult.UpstreamRefreshToken);
        }

        var serializedClaims = ClaimsSerializer.Serialize(identityResult.Principal);

        // The raw code is 32 hex characters from a GUID and is only sent to the client; the store
        // gets its hash, which the token endpoint recomputes from the submitted code.
        var authorizationCode = Guid.NewGuid().ToString("N");
        // The entry binds the code to client, redirect URI, PKCE challenge and issuer so the token
        // endpoint can check each one; it expires five minutes after creation.
        var codeEntry = new AuthorizationCodeEntry
        {
            CodeHash = TokenHasher.Hash(authorizationCode),
            ClientId = authState.ClientId,
            RedirectUri = authState.RedirectUri,
            CodeChallenge = authState.CodeChallenge,
            CodeChallengeMethod = authState.CodeChallengeMethod,
            ClaimsJson = serializedClaims,
            Issuer = issuer,
            CreatedAt = DateTime.UtcNow,
            ExpiresAt = DateTime.UtcNow.AddMinutes(5),
            EncryptedUpstreamRefreshToken = encryptedUpstreamRefreshToken,
            ClientName = authState.ClientName
        };

        await store.StoreAuthorizationCodeAsync(codeEntry, httpContext.RequestAborted);

        var redirectUrl = authState.RedirectUri +
            (authState.RedirectUri.Contains('?') ? "&" : "?") +
            $"code={Uri.EscapeDataString(authorizationCode)}";

        if (!string.IsNullOrEmpty(authState.OriginalState))
        {
            redirectUrl += $"&state={Uri.EscapeDataString(authState.OriginalState)}";
        }

        // RFC 9207: include iss in all authorization responses for mix-up attack prevention
        redirectUrl += $"&iss={Uri.EscapeDataString(issuer)}";

        return Results.Redirect(redirectUrl);
    }

    /// <summary>
    /// POST {prefix}/token
    /// Handles authorization_code and refresh_token grants.
    /// </summary>
    private static async Task<IResult> HandleToken(
        HttpContext httpContext,
        IOAuthStateStore store,
        JwtMintingService jwtMintingService,
        IUpstreamIdentityProvider provider,
        IDataProtectionProvider dataProtectionProvider,
        IOptionsMonitor<EmbeddedAuthServerOptions> optionsMonitor,
        ILoggerFactory loggerFactory)
    {
        // Token parameters come from the form body, not the query string.
        var form = await httpContext.Request.ReadFormAsync(httpContext.RequestAborted);
        var grantType = form["grant_type"].ToString();
        var options = optionsMonitor.CurrentValue;
        var logger = loggerFactory.CreateLogger("Dalnonix.Cms.Mcp.Tools.GarriVel.EmbeddedAuthServer.OAuthEndpoints");

        // Set before dispatch so every token response, success or error, carries these no-cache
        // headers.
        httpContext.Response.Headers.CacheControl = "no-store";
        httpContext.Response.Headers.Pragma = "no-cache";

        // Grant types are matched exactly; any other value, including an empty one, yields
        // unsupported_grant_type.
        return grantType switch
        {
            "authorization_code" => await HandleAuthorizationCodeGrant(httpContext, form, store, jwtMintingService, options),
            "refresh_token" => await HandleRefreshTokenGrant(httpContext, form, store, jwtMintingService, provider, dataProtectionProvider, options, logger),
            _ => Results.BadRequest(new OAuthError("unsupported_grant_type", "Supported: authorization_code, refresh_token."))
        };
    }

    private static async Task<IResult> HandleAuthorizationCodeGrant(
        HttpContext httpContext,
        IFormCollection form,
        IOAuthStateStore store,
        JwtMintingService jwtMintingService,
        EmbeddedAuthServerOptions options)
    {
        var code = form["code"].ToString();
        var clientId = form["client_id"].ToString();
        var redirectUri = form["redirect_uri"].ToString();
        var codeVerifier = form["code_verifier"].ToString();
        var resource = form["resource"].ToString();

        // The client is identified by client_id alone, with no secret, matching the "none" auth
        // method advertised in metadata.
        if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(clientId))
        {
            return Results.BadRequest(new OAuthError("invalid_request", "Missing required parameters."));
        }

        // Validate resource indicator (RFC 8707): if provided, it MUST match this server's audience
        if (!string.IsNullOrEmpty(resource))
        {
            var expectedAudience = options.GetAudience(httpContext.Request);
            if (!string.Equals(resource, expectedAudience, StringComparison.Ordinal))
            {
                return Results.BadRequest(new OAuthError("invalid_target", "The resource parameter does not match this server."));
            }
        }

        // Look up the authorization code by its hash; only the hash is stored.
        var codeHash = TokenHasher.Hash(code);
        // A null result, whatever the cause, is reported as one invalid_grant error, so the
        // response does not say which condition failed.
        var codeEntry = await store.RedeemAuthorizationCodeAsync(codeHash, clientId, httpContext.RequestAborted);

        if (codeEntry is null)
        {
            return Results.BadRequest(new OAuthError("invalid_grant", "Invalid, expired, or already-used authorization code."));
        }

        // Validate redirect_uri binding (RFC 6749 §4.1.3): MUST be identical to the
        // value used in the authorization request.
        if (!string.IsNullOrEmpty(codeEntry.RedirectUri) && !string.Equals(codeEntry.RedirectUri, redirectUri, StringComparison.Ordinal))
        {
            // An omitted redirect_uri is an empty string and fails this ordinal comparison
            // whenever the entry stored one, which entries written by HandleCallback always do.
            return Results.BadRequest(new OAuthError("invalid_grant", "redirect_uri mismatch."));
        }

        // Validate PKCE (RFC 7636 §4.6): MUST be required for public clients
        if (!string.IsNullOrEmpty(codeEntry.CodeChallenge))
        {
            // The format is checked before hashing, so a 42-character verifier or one containing
            // '+' fails here rather than in the comparison.
            if (string.IsNullOrEmpty(codeVerifier) || !IsValidCodeVerifier(codeVerifier))
            {
                return Results.BadRequest(new OAuthError("invalid_grant", "code_verifier is required and must be 43-128 characters of [A-Za-z0-9._~-]."));
            }

            // For a matching pair, SHA-256 of the ASCII verifier, base64url-encoded without
            // padding, equals the 43-character challenge stored at authorize time.
            var computedChallenge = ComputeS256Challenge(codeVerifier);
            if (!string.Equals(computedChallenge, codeEntry.CodeChallenge, StringComparison.Ordinal))
            {
                return Results.BadRequest(new OAuthError("invalid_grant", "PKCE verification failed."));
            }
        }

        // Deserialize the user's claims from the code entry
        var principal = ClaimsSerializer.Deserialize(codeEntry.ClaimsJson);
        // The issuer is the one captured at the callback, while the audience below is recomputed
        // from this request.
        var issuer = codeEntry.Issuer;

        // Mint Access Token with MCP scope claims (scope, client_id) needed for least-privilege enforcement
        var audience = options.GetAudience(httpContext.Request);
        // expiresIn comes from the minting service and is returned unchanged as expires_in.
        var (accessToken, expiresIn) = await jwtMintingService.MintTokenAsync(issuer, audience, principal, httpContext.RequestAborted);

        // Generate Refresh Token (raw value returned to client, hash stored server-side).
        var refreshToken = Guid.NewGuid().ToString("N");
        // Each code redemption starts a new session id; the raw refresh token is returned once and
        // only its hash is stored.
        var sessionId = Guid.NewGuid().ToString("N");
        // The encrypted upstream refresh token is copied from the code entry so later refreshes
        // can revalidate upstream; Username prefers the "name" claim over "preferred_username".
        var refreshEntry = new RefreshTokenEntry
        {
            SessionId = sessionId,
            TokenHash = TokenHasher.Hash(refreshToken),
            SubjectId = principal.FindFirst("sub")?.Value,
            Username = principal.FindFirst("name")?.Value ?? principal.FindFirst("preferred_username")?.Value,
            ClientId = clientId,
            Issuer = issuer,
            CreatedAt = DateTime.UtcNow,
            ExpiresAt = DateTime.UtcNow.Add(options.RefreshTokenLifetime),
            EncryptedUpstreamRefreshToken = codeEntry.EncryptedUpstreamRefreshToken,
            ClientName = codeEntry.ClientName ?? clientId
        };
        await store.StoreRefreshTokenAsync(refreshEntry, httpContext.RequestAborted);

        return Results.Json(new TokenResponse
        {
            AccessToken = accessToken,
            TokenType = "Bearer",
            ExpiresIn = expiresIn,
            RefreshToken = refreshToken
        });
    }

    private static async Task<IResult> HandleRefreshTokenGrant(
        HttpContext httpContext,
        IFormCollection form,
        IOAuthStateStore store,
        JwtMintingService jwtMintingService,
        IUpstreamIdentityProvider provider,
        IDataProtectionProvider dataProtectionProvider,
        EmbeddedAuthServerOptions options,
        ILogger logger)
    {
        var refreshTokenReceived = form["refresh_token"].ToString();
        var clientId = form["client_id"].ToString();
        var resource = form["resource"].ToString();

        // client_id is required here as well, because the stored refresh entry is looked up
        // together with it.
        if (string.IsNullOrEmpty(refreshTokenReceived) || string.IsNullOrEmpty(clientId))
        {
            return Results.BadRequest(new OAuthError("invalid_request", "Missing required parameters."));
        }

        // Validate resource indicator (RFC 8707): if provided, it MUST match this server's audience
        if (!string.IsNullOrEmpty(resource))
        {
            var expectedAudience = options.GetAudience(httpContext.Request);
            if (!string.Equals(resource, expectedAudience, StringComparison.Ordinal))
            {
                return Results.BadRequest(new OAuthError("invalid_target", "The resource parameter does not match this server."));
            }
        }

        var tokenHash = TokenHasher.Hash(refreshTokenReceived);

        // The token is looked up by hash together with client_id; any null result ends the request
        // with invalid_grant.
        var entry = await store.RedeemRefreshTokenAsync(tokenHash, clientId, httpContext.RequestAborted);

        if (entry is null)
        {
            logger.LogWarning("Refresh token request denied: invalid, expired, or client_id mismatch.");
            return Results.BadRequest(new OAuthError("invalid_grant", "Invalid or expired refresh token."));
        }

        // Re-validate the user's identity with the upstream provider using their encrypted upstream refresh token.
        var claims = new List<Claim> { new("sub", entry.SubjectId ?? "") };
        if (!string.IsNullOrEmpty(entry.Username))
            claims.Add(new("preferred_username", entry.Username));
        var principal = new ClaimsPrincipal(new ClaimsIdentity(claims, "TalroRia"));

        // The revalidation principal built above carries the stored subject, or an empty string
        // when none was stored, and the stored username when there is one; its non-empty
        // authentication type makes the identity authenticated.
        var protector = dataProtectionProvider.CreateProtector("EmbeddedAuthServer.UpstreamRefreshToken");
        string? decryptedUpstreamRefreshToken = null;

        // When no upstream token was stored, the provider receives null as the upstream refresh
        // token.
        if (!string.IsNullOrEmpty(entry.EncryptedUpstreamRefreshToken))
        {
            try
            {
                decryptedUpstreamRefreshToken = protector.Unprotect(entry.EncryptedUpstreamRefreshToken);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to decrypt upstream refresh token.");
                // If we can't decrypt it, we can't do the upstream revalidation.
                return Results.BadRequest(new OAuthError("invalid_grant", "Unable to process refresh token, please re-authenticate."));
            }
        }

        var revalidationCtx = new UpstreamRevalidationContext(principal, decryptedUpstreamRefreshToken);
        UpstreamRevalidationResult? revalidationResult;

        try
        {
            // Both an exception and a null result end in invalid_grant, telling the client to sign
            // in again.
            revalidationResult = await provider.RevalidateIdentityAsync(revalidationCtx, httpContext.RequestAborted);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Upstream identity re-validation failed with exception.");
            return Results.BadRequest(new OAuthError("invalid_grant", "Unable to refresh token, please re-authenticate."));
        }

        if (revalidationResult is null)
        {
            logger.LogWarning("Refresh token request denied: upstream identity re-validation rejected the user.");
            return Results.BadRequest(new OAuthError("invalid_grant", "Unable to refresh token, please re-authenticate."));
        }

        // Rotate: invalidate the old refresh token and issue a new one.

        // If the provider issued a fresh upstream refresh token, re-encrypt and replace the stored one
        // so the chain is not broken by the old token being consumed upstream.
        var newEncryptedUpstreamRefreshToken = entry.EncryptedUpstreamRefreshToken;
        // When the provider returns no new upstream token, the previous encrypted one is carried
        // forward unchanged.
        if (revalidationResult.UpdatedUpstreamRefreshToken is not null)
        {
            newEncryptedUpstreamRefreshToken = protector.Protect(revalidationResult.UpdatedUpstreamRefreshToken);
        }

        var audience = options.GetAudience(httpContext.Request);
        // The access token is minted from the principal the provider returned, not the stored
        // subject, so its claims follow the latest upstream answer.
        var (newAccessToken, expiresIn) = await jwtMintingService.MintTokenAsync(entry.Issuer, audience, revalidationResult.Principal, httpContext.RequestAborted);

        // A new raw token and session id are created on every refresh; only the hash is stored and
        // the raw value is returned.
        var newRefreshToken = Guid.NewGuid().ToString("N");
        var newSessionId = Guid.NewGuid().ToString("N");
        // Subject and username fall back to the previous entry when the revalidated principal
        // lacks those claims; issuer and client name are carried over as they were.
        var newRefreshEntry = new RefreshTokenEntry
        {
            SessionId = newSessionId,
            TokenHash = TokenHasher.Hash(newRefreshToken),
            SubjectId = revalidationResult.Principal.FindFirst("sub")?.Value ?? entry.SubjectId,
            Username = revalidationResult.Principal.FindFirst("name")?.Value ?? revalidationResult.Principal.FindFirst("preferred_username")?.Value ?? entry.Username,
            ClientId = clientId,
            Issuer = entry.Issuer,
            CreatedAt = DateTime.UtcNow,
            ExpiresAt = DateTime.UtcNow.Add(options.RefreshTokenLifetime),
            EncryptedUpstreamRefreshToken = newEncryptedUpstreamRefreshToken,
            ClientName = entry.ClientName
        };
        await store.StoreRefreshTokenAsync(newRefreshEntry, httpContext.RequestAborted);

        logger.LogInformation("Token refresh completed successfully.");
        return Results.Json(new TokenResponse
        {
            AccessToken = newAccessToken,
            TokenType = "Bearer",
            ExpiresIn = expiresIn,
            RefreshToken = newRefreshToken
        });
    }

    /// <summary>
    /// POST {prefix}/revoke — RFC 7009 token revocation.
    /// Revokes the supplied refresh token for the authenticated client.
    /// </summary>
    private static async Task<IResult> HandleRevoke(
        HttpContext httpContext,
        IOAuthStateStore store)
    {
        // If either parameter is missing, nothing is revoked but the response is still 200.
        var form = await httpContext.Request.ReadFormAsync(httpContext.RequestAborted);
        var token = form["token"].ToString();
        var clientId = form["client_id"].ToString();

        // RFC 7009 §2.1: revoke MUST only occur for the client that authenticated.
        // If either parameter is missing, return success without revoking (forward-safety).
        if (!string.IsNullOrEmpty(token) && !string.IsNullOrEmpty(clientId))
        {
            var tokenHash = TokenHasher.Hash(token);
            // Only the hash and client_id reach the store, and the result is not checked, so
            // unknown or already revoked tokens also get 200.
            await store.RevokeRefreshTokenByClientAsync(tokenHash, clientId, httpContext.RequestAborted);
        }

        // RFC 7009 §2.2: success response is always HTTP 200 with no body.
        return Results.Ok();
    }

    private static IResult HandleJwks(SigningCredentialsProvider signingCredentialsProvider)
    {
        // The key set is serialized as returned by GetJsonWebKeySet.
        var jwkSet = signingCredentialsProvider.GetJsonWebKeySet();
        return Results.Json(jwkSet);
    }

    /// <summary>
    /// RFC 8414 AS Metadata endpoint.
    /// </summary>
    private static IResult HandleMetadata(HttpContext httpContext, IOptionsMonitor<EmbeddedAuthServerOptions> optionsMonitor)
    {
        var options = optionsMonitor.CurrentValue;
        // The prefix is recomputed per request from current options, so the advertised URLs follow
        // the prefix in effect now.
        var prefix = options.PathPrefix.TrimEnd('/');
        // Endpoint URLs are absolute, built on the same base as the issuer from GetIssuer.
        var baseUrl = options.GetBaseUrl(httpContext.Request);

        var metadata = new Dictionary<string, object>
        {
            ["issuer"] = options.GetIssuer(httpContext.Request),
            ["authorization_endpoint"] = baseUrl + prefix + "/authorize",
            ["token_endpoint"] = baseUrl + prefix + "/token",
            ["revocation_endpoint"] = baseUrl + prefix + "/revoke",
            ["jwks_uri"] = baseUrl + prefix + "/jwks.json",
            ["grant_types_supported"] = GrantTypesSupported,
            ["response_types_supported"] = ResponseTypesSupported,
            ["code_challenge_methods_supported"] = CodeChallengeMethodsSupported,
            ["token_endpoint_auth_methods_supported"] = TokenEndpointAuthMethodsSupported,
            ["scopes_supported"] = ScopesSupported,
            ["authorization_response_iss_parameter_supported"] = true
        };

        // Advertised only when metadata-document clients are enabled, the same flag
        // HandleAuthorize checks.
        if (options.EnableClientIdMetadataDocuments)
        {
            metadata["client_id_metadata_document_supported"] = true;
        }

        return Results.Json(metadata);
    }


    // --- Helpers ---

    private static IResult RedirectWithError(string redirectUri, string error, string errorDescription, string? state, string? issuer = null)
    {
        var url = redirectUri + (redirectUri.Contains('?') ? "&" : "?") +
            $"error={Uri.EscapeDataString(error)}";

        if (!string.IsNullOrEmpty(errorDescription))
        {
            url += $"&error_description={Uri.EscapeDataString(errorDescription)}";
        }

        if (!string.IsNullOrEmpty(state))
        {
            url += $"&state={Uri.EscapeDataString(state)}";
        }

        if (!string.IsNullOrEmpty(issuer))
        {
            url += $"&iss={Uri.EscapeDataString(issuer)}";
        }

        return Results.Redirect(url);
    }

    /// <summary>
    /// Used for the upstream challenge in HandleAuthorize and for checking the client's verifier at
    /// the token endpoint; Base64UrlEncoder emits no padding, so the 32-byte digest becomes 43
    /// characters.
    /// </summary>
    internal static string ComputeS256Challenge(string codeVerifier)
    {
        var bytes = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.ASCII.GetBytes(codeVerifier));
        return Base64UrlEncoder.Encode(bytes);
    }

    /// <summary>
    /// Validates code_verifier per RFC 7636 §4.1: 43–128 characters, unreserved chars only
    /// (ALPHA / DIGIT / "-" / "." / "_" / "~").
    /// </summary>
    internal static bool IsValidCodeVerifier(string verifier)
    {
        // Lengths 42 and 129 fail, 43 and 128 pass; the loop then accepts only ASCII letters,
        // digits and "-._~".
        if (verifier.Length < 43 || verifier.Length > 128)
        {
            return false;
        }

        foreach (var c in verifier)
        {
            if (!((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '.' || c == '_' || c == '~'))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Validates code_challenge for S256 per RFC 7636 §4.2: exactly 43 base64url characters
    /// (base64url-encoded SHA256, no padding).
    /// </summary>
    internal static bool IsValidCodeChallenge(string challenge)
    {
        // Unlike a verifier, a challenge may not contain '.' or '~', and a padded value is 44
        // characters and fails the length check.
        if (challenge.Length != 43)
        {
            return false;
        }

        foreach (var c in challenge)
        {
            if (!((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '_'))
            {
                return false;
            }
        }

        return true;
    }

    internal static string ResolveConsentPath(HttpContext httpContext)
    {
        var protectedOptions = httpContext.RequestServices.GetRequiredService<IOptions<ProtectedModuleOptions>>();
        // Leading '~' and '/' and a trailing '/' are stripped, so a root of "~/modules/" gives
        // "modules/McpTools/Consent", which HandleAuthorize prefixes with the base URL and '/'.
        return protectedOptions.Value.RootPath.TrimStart('~', '/').TrimEnd('/') + "/McpTools/Consent";
    }

    /// <summary>
    /// Serialized with the OAuth "error" and "error_description" names for every 400 response in
    /// this class.
    /// </summary>
    private sealed record OAuthError(
        [property: JsonPropertyName("error")] string Error,
        [property: JsonPropertyName("error_description")] string? ErrorDescription);

    /// <summary>
    /// JSON body of the token endpoint using OAuth field names; refresh_token is omitted when null,
    /// though both grant handlers here always set it.
    /// </summary>
    private sealed class TokenResponse
    {
        [JsonPropertyName("access_token")]
        public string AccessToken { get; set; } = default!;

        [JsonPropertyName("token_type")]
        public string TokenType { get; set; } = "Bearer";

        [JsonPropertyName("expires_in")]
        public int ExpiresIn { get; set; }

        [JsonPropertyName("refresh_token")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? RefreshToken { get; set; }
    }
}
