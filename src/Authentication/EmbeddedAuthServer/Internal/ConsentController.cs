/*
 * Serves the consent step of the authorization flow in two requests that share one signed state
 * string. Index verifies the state from the query and renders the consent view with the client's
 * name, a checked client link, the redirect host and a prebuilt cancel URL. The form then posts
 * the same state to Approve, which verifies it again, derives the upstream PKCE challenge, signs
 * the state anew and redirects to the upstream provider. A missing or unverifiable state on either
 * action renders the same view with a localized error.
 */
using EPiServer.Framework.Localization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using System.Web;

namespace Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.Authentication.EmbeddedAuthServer.Internal;

/// <summary>
/// Renders the embedded AS consent page. The browser lands here with the signed
/// <c>state</c> of the authorization request. After the editor consents, the
/// browser is redirected to the upstream identity provider's authorize URL.
/// </summary>
[AllowAnonymous]
[RequireHttps]
internal sealed class ConsentController : Controller
{
    /// <summary>
    /// Message keys are this prefix plus a suffix such as missingstate; the second argument to
    /// GetString is the fallback text.
    /// </summary>
    private const string LocalizationRoot = "/opaltools/consent/errors/";

    private readonly HmacStateService _hmacStateService;
    private readonly IUpstreamIdentityProvider _provider;
    private readonly LocalizationService _localization;
    private readonly IOptionsMonitor<EmbeddedAuthServerOptions> _options;

    public ConsentController(
        HmacStateService hmacStateService,
        IUpstreamIdentityProvider provider,
        LocalizationService localization,
        IOptionsMonitor<EmbeddedAuthServerOptions> options)
    {
        _hmacStateService = hmacStateService;
        _provider = provider;
        _localization = localization;
        _options = options;
    }

    [HttpGet]
    public async Task<IActionResult> Index([FromQuery] string? state, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(state))
        {
            return View("/Views/Consent/Index.cshtml", ConsentViewModel.WithError(
                _localization.GetString($"{LocalizationRoot}missingstate", "Missing state parameter. Please start the authorization flow again.")));
        }

        // Any null result, whatever its cause, is shown with the expired-request message.
        var authorizationState = await _hmacStateService.VerifyStateAsync(state, cancellationToken);

        if (authorizationState is null)
        {
            return View("/Views/Consent/Index.cshtml", ConsentViewModel.WithError(
                _localization.GetString($"{LocalizationRoot}expiredstate", "This authorization request has expired. Please start the authorization flow again.")));
        }

        string redirectUriHostname;
        // A redirect URI that does not parse as absolute is shown whole in place of a host name.
        if (Uri.TryCreate(authorizationState.RedirectUri, UriKind.Absolute, out var parsedRedirectUri))
            redirectUriHostname = parsedRedirectUri.Host;
        else
            redirectUriHostname = authorizationState.RedirectUri;

        // The cancel URL extends the client's own redirect URI. A URI that already has ?x=1 with
        // original state abc becomes ...?x=1&error=access_denied&state=abc, and one without a
        // query starts with ?error=access_denied. Only the state value is escaped.
        var cancelUrl = authorizationState.RedirectUri
            + (authorizationState.RedirectUri.Contains('?') ? "&" : "?") + "error=access_denied";
        if (!string.IsNullOrEmpty(authorizationState.OriginalState))
            cancelUrl += "&state=" + Uri.EscapeDataString(authorizationState.OriginalState);

        var consentPath = OAuthEndpoints.ResolveConsentPath(HttpContext);
        // ClientName falls back to ClientId when the metadata has no name. The state string is
        // echoed into the view so the form can post it back to Approve.
        var viewModel = new ConsentViewModel
        {
            ClientName = authorizationState.ClientName ?? authorizationState.ClientId,
            ClientUri = SanitizeUri(authorizationState.ClientUri),
            RedirectUriHostname = redirectUriHostname,
            IsLoopback = DefaultRedirectUriValidator.IsLoopbackUri(authorizationState.RedirectUri),
            EncryptedState = state,
            ConsentPostUrl = $"/{consentPath}/Approve",
            CancelUrl = cancelUrl,
        };

        return View("/Views/Consent/Index.cshtml", viewModel);
    }

    /// <summary>
    /// The posted state is verified again because the form value arrives as fresh input. The
    /// antiforgery attribute requires the token issued with the rendered form.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Approve([FromForm] string? state, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(state))
        {
            return View("/Views/Consent/Index.cshtml", ConsentViewModel.WithError(
                _localization.GetString($"{LocalizationRoot}missingstate", "Missing state parameter. Please start the authorization flow again.")));
        }

        var authState = await _hmacStateService.VerifyStateAsync(state, cancellationToken);
        if (authState is null)
        {
            return View("/Views/Consent/Index.cshtml", ConsentViewModel.WithError(
                _localization.GetString($"{LocalizationRoot}expiredstate", "This authorization request has expired. Please start the authorization flow again.")));
        }

        // The PKCE verifier stored in authState is for the upstream provider.
        // Compute the upstream challenge from it.
        var upstreamChallenge = OAuthEndpoints.ComputeS256Challenge(
            authState.TalroRiaCodeVerifier ?? "");

        // Built from BaseUrl when set, else the current request's scheme and host, plus the
        // provider's path, as HandleAuthorize does.
        var callbackUri = $"{_options.CurrentValue.GetBaseUrl(Request)}{_provider.CallbackPath}";

        // The verified state is signed again and sent upstream as the state value, together with
        // the S256 challenge computed from the stored verifier.
        var signedState = await _hmacStateService.CreateStateAsync(authState, cancellationToken);
        var authorizeUrl = _provider.BuildAuthorizeUrl(new UpstreamAuthorizeContext
        {
            CallbackUri = callbackUri,
            SignedState = signedState,
            CodeChallenge = upstreamChallenge,
            CodeChallengeMethod = "S256",
            ClientId = authState.ClientId,
            ClientName = authState.ClientName,
        });

        return Redirect(authorizeUrl);
    }

    /// <summary>
    /// Validates and sanitizes a <c>client_uri</c> for safe use in the consent page.
    /// </summary>
    /// <remarks>
    /// CIMD (draft-ietf-oauth-client-id-metadata-document-01) defines <c>client_uri</c>
    /// as a display URI for the client. This web endpoint accepts only <c>http</c> and
    /// <c>https</c> schemes to prevent <c>javascript:</c> / <c>data:</c> XSS — even though
    /// the value is HTML-encoded in Razor, restricting the scheme is a required defense-
    /// in-depth measure at the input boundary per OWASP.
    /// </remarks>
    private static string? SanitizeUri(string? uri)
    {
        // Returns the original string rather than the parsed Uri, so the link shows exactly what
        // the metadata gave. Relative or unparseable values yield null, as do schemes other than
        // http and https.
        if (uri is null || !Uri.TryCreate(uri, UriKind.Absolute, out var parsed))
            return null;
        return parsed.Scheme is "https" or "http" ? uri : null;
    }
}
