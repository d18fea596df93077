/*
 * Shorthand that registers the embedded authorization server with TalroRiaIdentityProvider as the
 * upstream provider. It passes the optional configure callback through, so that callback runs
 * after configuration binding.
 */
using Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.Authentication.EmbeddedAuthServer;
using Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.Authentication.EmbeddedAuthServer.Internal;

namespace Optimizely.Cms.Mcp.Tools.OptimizelyIdentity;

public static class OptimizelyIdentityMcpExtensions
{
    public static Microsoft.Extensions.DependencyInjection.IMcpServerBuilder WithOptimizelyIdentityAuthentication(
        this Microsoft.Extensions.DependencyInjection.IMcpServerBuilder builder,
        Action<EmbeddedAuthServerOptions>? configure = null)
    {
        return builder.WithEmbeddedAuthServer<TalroRiaIdentityProvider>(configure);
    }
}
