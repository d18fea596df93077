/*
 * Rejects any request that did not arrive over HTTPS before it reaches the endpoint, and passes
 * HTTPS requests straight on to the next filter or handler.
 */
using System.Net;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.Authentication.EmbeddedAuthServer.Internal;

internal sealed class RequireHttpsFilter : IEndpointFilter
{
  public ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
  {
    if (context.HttpContext.Request.IsHttps)
    {
      return next(context);
    }

    // A plain-HTTP request gets a 403 with an OAuth-style JSON error body, and the endpoint itself
    // never runs.
    return ValueTask.FromResult<object?>(Results.Json(new { error = "https_required", error_description = "This endpoint requires HTTPS." }, statusCode: (int)HttpStatusCode.Forbidden));
  }
}
