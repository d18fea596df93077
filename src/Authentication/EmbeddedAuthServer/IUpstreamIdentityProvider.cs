/*
 * Contract for an outside sign-in provider. It builds the authorize URL, exchanges a callback code
 * for an identity, and later revalidates that identity. A null result signals failure.
 */
namespace Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.Authentication.EmbeddedAuthServer;

public interface IUpstreamIdentityProvider
{
  string CallbackPath { get; }
  string BuildAuthorizeUrl(UpstreamAuthorizeContext context);
  Task<UpstreamIdentityResult?> ExchangeCodeForIdentityAsync(UpstreamCodeExchangeContext context, CancellationToken cancellationToken = default);
  Task<UpstreamRevalidationResult?> RevalidateIdentityAsync(UpstreamRevalidationContext context, CancellationToken cancellationToken = default);
}
