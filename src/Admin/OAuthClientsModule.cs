/*
 * Registers the module with the shell. The null logger is cast so the compiler selects the base
 * constructor overload that takes a logger.
 */
using EPiServer.Shell;
using EPiServer.Shell.Modules;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.Admin;

internal sealed class OAuthClientsModule : ShellModule
{
  public const string ModuleName = "McpTools";

  public OAuthClientsModule() : base((ILogger<ShellModule>?)null) { }
}
