/*
 * Resolves a client identifier that is itself an HTTPS URL into validated client metadata.
 * ResolveAsync checks the URL's syntax first, then returns a cached result keyed by that URL if
 * there is one. Otherwise FetchDocumentAsync downloads and parses at most MaxResponseBytes through
 * the named client, and ValidateDocument checks the required fields and builds the result. The
 * result is then cached for the TTL that ResolveCacheTtl derives from the response's Cache-Control
 * header. Rejections are raised as ClientIdMetadataException.
 */
using System.Text.Json;
using EPiServer.Framework.Cache;
using Microsoft.Extensions.Logging;

namespace Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.Authentication.EmbeddedAuthServer.Internal;

/// <summary>
/// Fetches, validates, and optionally caches CIMD client metadata documents.
/// Uses <see cref="IHttpClientFactory"/> with the SSRF-safe handler for all outbound requests.
/// </summary>
internal sealed class ClientIdMetadataResolver : IClientIdMetadataResolver
{
    /// <summary>Named HttpClient to use — has SSRF DelegatingHandler in its pipeline.</summary>
    internal const string HttpClientName = "CimdBackchannel";

    /// <summary>Cache key prefix for CIMD metadata entries.</summary>
    internal const string CacheKeyPrefix = "CimdMetadata:";

    /// <summary>Master cache key — all CIMD entries must include this as a master key dependency.</summary>
    internal const string CacheMasterKey = "CimdMetadata";

    /// <summary>Default cache TTL when no Cache-Control header is present.</summary>
    internal static readonly TimeSpan DefaultCacheTtl = TimeSpan.FromMinutes(10);

    /// <summary>Maximum cache TTL.</summary>
    internal static readonly TimeSpan MaxCacheTtl = TimeSpan.FromHours(1);

    /// <summary>Per-fetch timeout — tighter than the 30s HttpClient default.</summary>
    internal static readonly TimeSpan FetchTimeout = TimeSpan.FromSeconds(10);

    /// <summary>Maximum response body size in bytes (5 KB). Prevents unbounded memory/cache usage (CWE-770).</summary>
    internal const int MaxResponseBytes = 5 * 1024;

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IObjectInstanceCache _cache;

    public ClientIdMetadataResolver(
        IHttpClientFactory httpClientFactory,
        IObjectInstanceCache cache)
    {
        _httpClientFactory = httpClientFactory;
        _cache = cache;
    }

    /// <inheritdoc />
    public async Task<ResolvedClientMetadata> ResolveAsync(
        string clientIdUrl,
        CancellationToken cancellationToken = default)
    {
        // 1. URL validation (sync — fail-fast before any async I/O)
        ValidateUrl(clientIdUrl);

        // 2. Cache check
        string cacheKey = CacheKeyPrefix + clientIdUrl;
        // The cache is read only after ValidateUrl has passed, so a malformed URL never becomes a
        // key. A hit skips the network entirely. An entry of some other type under the key casts
        // to null and falls through to a fresh fetch.
        var cached = _cache.Get(cacheKey) as ResolvedClientMetadata;
        if (cached is not null)
            return cached;

        // 3. Fetch + parse + validate schema (returns parsed doc + cache policy from Cache-Control)
        var (document, cacheTtl) = await FetchDocumentAsync(clientIdUrl, cancellationToken);
        // The document is disposed when this block exits, whether validation succeeds or throws.
        // ValidateDocument copies every string it keeps out of the JsonDocument via GetString, so
        // the returned metadata does not depend on it.
        using (document)
        {
            var metadata = ValidateDocument(clientIdUrl, document);

            // 4. Populate cache if TTL > 0
            if (cacheTtl > TimeSpan.Zero)
            {
                // A zero TTL (no-store, no-cache or max-age=0) skips this block, so the next call
                // fetches again. Absolute expiration ends the entry once the TTL has passed since
                // the fetch, however often it is read, as max-age means. The shared master key
                // groups every metadata entry under one dependency.
                var policy = new CacheEvictionPolicy(
                    cacheTtl,
                    CacheTimeoutType.Absolute,
                    null,
                    masterKeys: new[] { CacheMasterKey });
                _cache.Insert(cacheKey, metadata, policy);
            }

            return metadata;
        }
    }

    /// <summary>
    /// Validates the URL syntactically (synchronous — no network I/O).
    /// </summary>
    internal static void ValidateUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            throw new ClientIdMetadataException("Client ID is not a valid absolute URL.");

        if (!string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase))
            throw new ClientIdMetadataException("Client ID URL must use the HTTPS scheme.");

        // A URL naming only a host parses with AbsolutePath "/", so it is rejected here; the
        // client ID must point at a specific document path.
        if (string.IsNullOrEmpty(uri.AbsolutePath) || uri.AbsolutePath == "/")
            throw new ClientIdMetadataException("Client ID URL must contain a path component.");

        if (!string.IsNullOrEmpty(uri.Fragment))
            throw new ClientIdMetadataException("Client ID URL must not contain a fragment.");

        if (!string.IsNullOrEmpty(uri.UserInfo))
            throw new ClientIdMetadataException("Client ID URL must not contain credentials.");

        // Uri normalizes dot segments while parsing, so a path like /a/../b would already read as
        // /b in uri.AbsolutePath. The raw string is searched instead, so such URLs are rejected
        // rather than silently rewritten. The EndsWith checks catch a trailing dot segment that
        // has no slash after it.
        if (url.Contains("/./", StringComparison.Ordinal) || url.Contains("/../", StringComparison.Ordinal)
            || url.EndsWith("/.", StringComparison.Ordinal) || url.EndsWith("/..", StringComparison.Ordinal))
            throw new ClientIdMetadataException("Client ID URL must not contain dot segments.");
    }

    /// <summary>
    /// Fetches document text from the URL. Does NOT parse — caller owns the returned <see cref="JsonDocument"/>
    /// via its <see langword="using"/> block to avoid double-dispose.
    /// Returns the parsed document and the effective cache TTL derived from Cache-Control.
    /// </summary>
    private async Task<(JsonDocument document, TimeSpan cacheTtl)> FetchDocumentAsync(
        string url,
        CancellationToken cancellationToken)
    {
        // Timeout is set on the instance the factory returns. An expiry surfaces from GetAsync as
        // TaskCanceledException, which the catch below reports as a timeout.
        var client = _httpClientFactory.CreateClient(HttpClientName);
        client.Timeout = FetchTimeout;

        HttpResponseMessage response;
        try
        {
            // ResponseHeadersRead returns as soon as headers arrive, so status, final URI and
            // Content-Length are checked before any body bytes are read.
            response = await client.GetAsync(
                url,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
        }
        catch (Exception ex) when (ex is SsrfBlockedException || ex.InnerException is SsrfBlockedException)
        {
            throw new ClientIdMetadataException("Client ID URL resolved to a blocked address.");
        }
        catch (TaskCanceledException)
        {
            throw new ClientIdMetadataException("Client ID metadata fetch timed out.");
        }
        catch (HttpRequestException)
        {
            throw new ClientIdMetadataException("Failed to fetch client ID metadata document.");
        }

        // Each early exit below disposes the response itself, because the finally block further
        // down covers only the body read.
        if (!response.IsSuccessStatusCode)
        {
            response.Dispose();
            throw new ClientIdMetadataException("Client ID metadata document returned a non-success status.");
        }

        // Final URI must also be HTTPS (mitigates open-redirect SSRF via intermediate 302)
        if (response.RequestMessage?.RequestUri is { Scheme: not "https" })
        {
            response.Dispose();
            throw new ClientIdMetadataException(
                "Client ID metadata document was redirected to a non-HTTPS URL.");
        }

        // Pre-flight: if Content-Length exceeds cap, reject without reading (cheap O(1) check)
        var contentLength = response.Content.Headers.ContentLength;
        // ContentLength is nullable, and when the header is absent the lifted comparison is false.
        // An unsized or chunked response therefore passes here and is bounded only by the counting
        // loop below.
        if (contentLength > MaxResponseBytes)
        {
            response.Dispose();
            throw new ClientIdMetadataException(
                $"Client ID metadata document exceeds the maximum size of {MaxResponseBytes} bytes.");
        }

        // Derive cache TTL from Cache-Control response header
        var cacheTtl = ResolveCacheTtl(response.Headers.CacheControl);

        byte[] rawBytes;
        try
        {
            using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var limited = new MemoryStream();
            var buffer = new byte[4096];
            var totalRead = 0;
            int bytesRead;
            while ((bytesRead = await stream.ReadAsync(buffer, cancellationToken)) > 0)
            {
                totalRead += bytesRead;
                // The count is checked before writing, so the cap holds even if Content-Length
                // understated the body. For example, a 4096-byte read followed by a 1025-byte read
                // totals 5121, exceeding 5120, and throws without writing the second chunk.
                if (totalRead > MaxResponseBytes)
                    throw new ClientIdMetadataException(
                        $"Client ID metadata document exceeds the maximum size of {MaxResponseBytes} bytes.");
                limited.Write(buffer, 0, bytesRead);
            }
            rawBytes = limited.ToArray();
        }
        catch (ClientIdMetadataException)
        {
            // The size-limit exception and cancellation are rethrown first so they keep their own
            // type. Only HTTP and IO errors are wrapped as a read failure.
            throw;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            throw new ClientIdMetadataException("Failed to read client ID metadata document.", ex);
        }
        finally
        {
            // This runs on every path out of the read, including the size-limit throw, so the
            // connection is released before parsing starts.
            response.Dispose();
        }

        try
        {
            // Parsing works from the buffered bytes after the response is already disposed. An
            // empty body also throws JsonException here and is reported as invalid JSON.
            var document = JsonDocument.Parse(rawBytes);
            return (document, cacheTtl);
        }
        catch (JsonException)
        {
            throw new ClientIdMetadataException("Client ID metadata document is not valid JSON.");
        }
    }

    /// <summary>
    /// Validates the parsed JSON document and extracts well-known fields.
    /// </summary>
    internal static ResolvedClientMetadata ValidateDocument(string expectedClientId, JsonDocument document)
    {
        // Checks run in a fixed order and the first failure throws, so a document with several
        // problems reports only the first one.
        var root = document.RootElement;

        if (root.ValueKind != JsonValueKind.Object)
            throw new ClientIdMetadataException("Client ID metadata document must be a JSON object.");

        // client_id: must be present and match the document URL exactly
        if (!root.TryGetProperty("client_id", out var clientIdProp) || clientIdProp.ValueKind != JsonValueKind.String)
            throw new ClientIdMetadataException("Client ID metadata document must contain a 'client_id' string property.");

        // The comparison is ordinal and case-sensitive against the URL exactly as passed in. A
        // client_id that differs only in host casing or by a trailing slash is rejected.
        var clientId = clientIdProp.GetString()!;
        if (!string.Equals(clientId, expectedClientId, StringComparison.Ordinal))
            throw new ClientIdMetadataException("The 'client_id' in the metadata document does not match the document URL.");

        // Security: reject confidential-client indicators per CIMD spec §5
        if (root.TryGetProperty("client_secret", out _))
            throw new ClientIdMetadataException("Client ID metadata document must not contain 'client_secret'.");

        // Like the client_secret check above, this rejects the property whatever its value,
        // including JSON null or an empty string.
        if (root.TryGetProperty("client_secret_expires_at", out _))
            throw new ClientIdMetadataException("Client ID metadata document must not contain 'client_secret_expires_at'.");

        // token_endpoint_auth_method: only 'none' is accepted (public client)
        string? tokenAuthMethod = null;
        // An absent or non-string value leaves tokenAuthMethod null and is accepted. A string
        // passes only if it equals none ignoring case, so "None" is accepted and
        // "client_secret_basic" throws.
        if (root.TryGetProperty("token_endpoint_auth_method", out var authMethodProp)
            && authMethodProp.ValueKind == JsonValueKind.String)
        {
            tokenAuthMethod = authMethodProp.GetString();
            if (tokenAuthMethod is not null && !string.Equals(tokenAuthMethod, "none", StringComparison.OrdinalIgnoreCase))
            {
                throw new ClientIdMetadataException(
                    $"Client ID metadata document uses unsupported auth method '{tokenAuthMethod}'. Only 'none' is supported.");
            }
        }

        // redirect_uris: MUST be present and non-empty (mandatory per CIMD spec)
        if (!root.TryGetProperty("redirect_uris", out var redirectUrisProp) || redirectUrisProp.ValueKind != JsonValueKind.Array)
            throw new ClientIdMetadataException("Client ID metadata document must contain a 'redirect_uris' array.");

        var redirectUris = new List<string>();
        // Unlike GetStringArray, a non-string entry here fails the whole document instead of being
        // skipped. An empty array is rejected after the loop.
        foreach (var item in redirectUrisProp.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String)
                throw new ClientIdMetadataException("All entries in 'redirect_uris' must be strings.");
            redirectUris.Add(item.GetString()!);
        }
        if (redirectUris.Count == 0)
            throw new ClientIdMetadataException("Client ID metadata document must contain at least one redirect URI.");

        // grant_types and response_types come back null when absent or not arrays, and the
        // optional strings come back null when absent.
        return new ResolvedClientMetadata
        {
            ClientId = clientId,
            ClientName = GetOptionalString(root, "client_name"),
            RedirectUris = redirectUris,
            GrantTypes = GetStringArray(root, "grant_types"),
            ResponseTypes = GetStringArray(root, "response_types"),
            TokenEndpointAuthMethod = tokenAuthMethod,
            ClientUri = GetOptionalString(root, "client_uri"),
            LogoUri = GetOptionalString(root, "logo_uri"),
        };
    }

    /// <summary>
    /// Derives cache TTL from <c>Cache-Control</c> response header.
    /// <list type="bullet">
    ///   <item><c>no-store</c> / <c>no-cache</c> → <see cref="TimeSpan.Zero"/> (no cache).</item>
    ///   <item><c>max-age=N</c> → N seconds, capped at <see cref="MaxCacheTtl"/> (1 h).</item>
    ///   <item>Missing or unparseable → <see cref="DefaultCacheTtl"/> (10 min).</item>
    /// </list>
    /// </summary>
    internal static TimeSpan ResolveCacheTtl(System.Net.Http.Headers.CacheControlHeaderValue? cacheControl)
    {
        if (cacheControl is null)
            return DefaultCacheTtl;

        // no-store or no-cache wins even when max-age is also present, so "no-cache, max-age=600"
        // yields zero and nothing is cached.
        if (cacheControl.NoStore || cacheControl.NoCache)
            return TimeSpan.Zero;

        if (cacheControl.MaxAge is { } maxAge)
        {
            if (maxAge <= TimeSpan.Zero)
                return TimeSpan.Zero;
            // For example, max-age=300 gives 5 minutes and max-age=7200 is capped to 1 hour;
            // max-age=0 already returned zero above.
            return maxAge > MaxCacheTtl ? MaxCacheTtl : maxAge;
        }

        // Has Cache-Control but no max-age (e.g. only 'private') — use default
        return DefaultCacheTtl;
    }

    /// <summary>
    /// A present property must be a JSON string. An explicit null has ValueKind Null and throws,
    /// whereas an absent property yields null.
    /// </summary>
    private static string? GetOptionalString(JsonElement root, string propertyName)
    {
        if (!root.TryGetProperty(propertyName, out var prop))
            return null;
        if (prop.ValueKind != JsonValueKind.String)
            throw new ClientIdMetadataException($"'{propertyName}' must be a string.");
        return prop.GetString();
    }

    /// <summary>
    /// Non-array values yield null, and non-string entries are dropped. ["a", 1] gives a list
    /// holding only "a", while [] gives an empty list rather than null.
    /// </summary>
    private static List<string>? GetStringArray(JsonElement root, string propertyName)
    {
        if (!root.TryGetProperty(propertyName, out var prop) || prop.ValueKind != JsonValueKind.Array)
            return null;

        var list = new List<string>();
        foreach (var item in prop.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.String)
                list.Add(item.GetString()!);
        }
        return list;
    }
}
