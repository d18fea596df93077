namespace Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.Authentication;

/// <summary>
/// Defaults for MCP identity-based authentication.
/// </summary>
public static class McpDefaults
{
  /// <summary>
  /// The MCP embedded auth scheme name.
  /// </summary>
  public const string McpEmbeddedAuthScheme = "mcp-embedded-auth";

  /// <summary>
  /// The MCP embedded auth policy name (constant value "McpEmbeddedAuth").
  /// </summary>
  public const string McpEmbeddedAuthPolicy = "McpEmbeddedAuth";
}
