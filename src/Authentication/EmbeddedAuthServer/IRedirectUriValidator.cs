/*
 * Contract with one method: it decides whether a redirect URI is acceptable, given a
 * RedirectUriValidationContext.
 */
using Microsoft.AspNetCore.Builder;

namespace Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.Authentication.EmbeddedAuthServer;

/// <summary>
/// Validates redirect URIs against CIMD and DCR authorization server rules.
/// </summary>
public interface IRedirectUriValidator
{
  bool IsValid(RedirectUriValidationContext context);
}
