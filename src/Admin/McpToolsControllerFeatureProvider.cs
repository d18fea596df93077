/*
 * Limits controller discovery to three types, so only the sessions store, the OAuth clients page
 * and the consent controller become MVC controllers.
 */
using System.Reflection;

using Microsoft.AspNetCore.Mvc.Controllers;

using Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.Authentication.EmbeddedAuthServer.Internal;

namespace Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.Admin;

internal sealed class McpToolsControllerFeatureProvider : ControllerFeatureProvider
{
  protected override bool IsController(TypeInfo typeInfo)
  {
    return typeInfo == typeof(OAuthClientsController)
      || typeInfo == typeof(ConsentController)
      || typeInfo == typeof(McpSessionStore);
  }
}
