/*
 * Alias that applies the same McpEmbeddedAuth authorization policy as
 * RequireEmbeddedAuthAuthorization.
 */
using Microsoft.AspNetCore.Builder;

namespace Optimizely.Cms.Mcp.Tools.OptimizelyIdentity;

public static class McpEndpointExtensions
{
    public static TBuilder RequireOptimizelyIdentityAuthorization<TBuilder>(this TBuilder builder)
        where TBuilder : IEndpointConventionBuilder
        => builder.RequireEmbeddedAuthAuthorization();
}
