/*
 * Turns a raw token into the Base64url form of its UTF-8 SHA-256 digest, so equal tokens always
 * give equal strings.
 */
using System.Security.Cryptography;
using System.Text;

using Microsoft.IdentityModel.Tokens;

namespace Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.Authentication.EmbeddedAuthServer.Internal;

internal static class TokenHasher
{
  public static string Hash(string rawToken)
  {
    var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(rawToken));
    return Base64UrlEncoder.Encode(bytes);
  }
}
