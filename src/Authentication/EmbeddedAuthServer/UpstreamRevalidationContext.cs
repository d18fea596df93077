namespace Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.Authentication.EmbeddedAuthServer;

/// <summary>
/// Context passed to the upstream auth client when revalidating a refresh token against
/// the upstream IdP's token endpoint.
/// </summary>
/// <param name="CurrentPrincipal">The ClaimsPrincipal captured at consent time.</param>
/// <param name="UpstreamRefreshToken">
/// The upstream IdP refresh token issued during the original authorization code exchange.
/// </param>
public record UpstreamRevalidationContext(
    System.Security.Claims.ClaimsPrincipal CurrentPrincipal,
    string? UpstreamRefreshToken);
