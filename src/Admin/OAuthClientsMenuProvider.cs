/*
 * Adds an "MCP Sessions" entry to the CMS admin menu under access rights. The entry links to the
 * OAuthClients page inside this module and is visible only to users who pass the CMS admin policy.
 */
using EPiServer.Framework.Localization;
using EPiServer.Shell;
using EPiServer.Shell.Navigation;

namespace Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.Admin;

[MenuProvider]
internal sealed class OAuthClientsMenuProvider : IMenuProvider
{
  private const string CmsAdminMenuPath = "/global/cms/admin";
  private readonly LocalizationService _localization;

  public OAuthClientsMenuProvider(LocalizationService localization)
  {
    _localization = localization;
  }

  public IEnumerable<MenuItem> GetMenuItems()
  {
    // The label comes from localization and falls back to "MCP Sessions". The menu path places the
    // entry under the admin access rights section.
    var menuItem = new UrlMenuItem(
      _localization.GetString("/opaltools/mcpclients/menuitem", "MCP Sessions"),
      CmsAdminMenuPath + "/accessrights/mcpclients",
      Paths.ToResource(GetType(), "OAuthClients"));
    menuItem.SortIndex = 1010;
    menuItem.Alignment = MenuItemAlignment.Left;
    menuItem.AuthorizationPolicy = "episerver:cmsadmin";
    return [menuItem];
  }
}
