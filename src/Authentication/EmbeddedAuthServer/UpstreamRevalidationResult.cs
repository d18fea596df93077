namespace Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.Authentication.EmbeddedAuthServer;

/// <summary>
/// Result of an upstream refresh revalidation, carrying a potentially updated principal and
/// the updated upstream refresh token.
/// </summary>
/// <param name="Principal">The revalidated (possibly updated) user principal.</param>
/// <param name="UpdatedUpstreamRefreshToken">
/// A new upstream refresh token, if the grant included one.
/// </param>
public record UpstreamRevalidationResult(
    System.Security.Claims.ClaimsPrincipal Principal,
    string? UpdatedUpstreamRefreshToken);
