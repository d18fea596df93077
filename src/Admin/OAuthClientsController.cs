/*
 * Shows the admin page for MCP sessions, and passes the module's resource URL to the view so its
 * scripts can locate their resources.
 */
using EPiServer.Shell;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.Admin;

[Authorize(Policy = "episerver:cmsadmin")]
internal sealed class OAuthClientsController : Controller
{
  public IActionResult Index()
  {
    var model = new OAuthClientsViewModel { ModuleUrl = Paths.ToResource(GetType(), string.Empty) };
    return View("/Views/OAuthClients/Index.cshtml", model);
  }
}
