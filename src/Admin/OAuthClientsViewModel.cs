/*
 * Carries the module resource URL into the admin page view.
 */
namespace Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.Admin;

internal sealed class OAuthClientsViewModel
{
  public required string ModuleUrl { get; init; }
}
