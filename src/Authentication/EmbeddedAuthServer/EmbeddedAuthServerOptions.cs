/*
 * Holds the auth server's settings and builds the issuer and audience URLs for a request.
 * GetIssuer and GetAudience both call GetBaseUrl, which uses BaseUrl when it is set and otherwise
 * builds the origin from the request's scheme and host. They then append PathPrefix or
 * ResourcePath. IsValidBaseUrl is a separate format check on BaseUrl, and GetBaseUrl does not call
 * it.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;

namespace Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.Authentication.EmbeddedAuthServer;

/// <summary>
/// Configuration options for the Embedded OAuth Authorization Server.
/// </summary>
public class EmbeddedAuthServerOptions
{
    /// <summary>
    /// Path prefix for all auth server endpoints. Defaults to "/_mcpauthz".
    /// </summary>
    public string PathPrefix { get; set; } = "/_mcpauthz";

    /// <summary>
    /// Duration for which issued access tokens are valid. Defaults to 15 minutes.
    /// </summary>
    public TimeSpan AccessTokenLifetime { get; set; } = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Duration for which issued refresh tokens are valid. Defaults to 1 day.
    /// </summary>
    public TimeSpan RefreshTokenLifetime { get; set; } = TimeSpan.FromDays(1);

    /// <summary>
    /// Optional explicit public base URL of the MCP server, e.g. "https://mycms.example.com".
    /// When set, this value is authoritative for issuer, audience, and all endpoint URLs.
    /// When null, the base URL is derived from the current request.
    /// Must be an absolute HTTPS origin with no path, query, or fragment.
    /// Set this when deploying behind a reverse proxy that rewrites the Host header.
    /// </summary>
    public string? BaseUrl { get; set; }

    /// <summary>
    /// Returns the issuer URL for the current request context.
    /// Prefers <see cref="BaseUrl"/> when set; otherwise derives from the request.
    /// </summary>
    internal string GetIssuer(Microsoft.AspNetCore.Http.HttpRequest request)
    {
        var baseUrl = GetBaseUrl(request);
        return baseUrl + PathPrefix.TrimEnd('/');
    }

    /// <summary>
    /// Returns the audience URL (protected resource) for the current request context.
    /// Prefers <see cref="BaseUrl"/> when set; otherwise derives from the request.
    /// </summary>
    internal string GetAudience(Microsoft.AspNetCore.Http.HttpRequest request)
    {
        var baseUrl = GetBaseUrl(request);
        return baseUrl + ResourcePath;
    }

    /// <summary>
    /// Returns true when <paramref name="baseUrl"/> is a valid absolute HTTPS origin
    /// with no path beyond "/", no query, and no fragment.
    /// </summary>
    internal static bool IsValidBaseUrl(string? baseUrl)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
            return true; // null/empty means "derive from request" — valid

        // Relative or unparsable strings are rejected here.
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri))
            return false;

        return uri.Scheme == Uri.UriSchemeHttps
            && uri.AbsolutePath == "/"
            && string.IsNullOrEmpty(uri.Query)
            && string.IsNullOrEmpty(uri.Fragment);
    }

    internal string GetBaseUrl(Microsoft.AspNetCore.Http.HttpRequest request)
    {
        if (!string.IsNullOrWhiteSpace(BaseUrl))
            return BaseUrl.TrimEnd('/');

        return $"{request.Scheme}://{request.Host}";
    }

    /// <summary>
    /// The MCP protected resource path. Defaults to "/mcp".
    /// </summary>
    public string ResourcePath { get; set; } = "/mcp";

    /// <summary>
    /// Optional list of pre-registered clients with fixed redirect URIs.
    /// Clients not in this list will fail validation.
    /// </summary>
    public List<PreRegisteredClient> PreRegisteredClients { get; set; } = [];

    /// <summary>
    /// Controls whether the server publishes <c>client_id_metadata_document_supported=true</c>
    /// in its AS metadata. Defaults to <c>true</c>.
    /// </summary>
    public bool EnableClientIdMetadataDocuments { get; set; } = true;
}
