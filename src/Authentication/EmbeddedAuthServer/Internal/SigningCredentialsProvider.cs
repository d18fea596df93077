/*
 * Supplies the keys used to sign and check tokens, and publishes their public parts as a JSON Web
 * Key Set. Keys are loaded once, on first use, from the platform certificate provider, with the
 * optional development key added at the end. The first key in the list signs new tokens. Every
 * loaded key is published and accepted for validation, so tokens signed by any listed key stay
 * checkable.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using EPiServer.Security;

using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;

namespace Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.Authentication.EmbeddedAuthServer.Internal;

internal sealed partial class SigningCredentialsProvider
{
  private readonly ICertificateProvider _certificateProvider;
  private readonly ILogger<SigningCredentialsProvider> _logger;
  /// <summary>
  /// Loaded lazily, so DevelopmentKey must be set before the first call to any public method,
  /// because later changes to it are never seen.
  /// </summary>
  private readonly Lazy<IReadOnlyList<SecurityKeyEntry>> _keys;

  // For local development; production uses DXP certificate signing
  internal SecurityKey? DevelopmentKey { get; set; }

  public SigningCredentialsProvider(ICertificateProvider certificateProvider, ILogger<SigningCredentialsProvider> logger)
  {
    _certificateProvider = certificateProvider;
    _logger = logger;
    _keys = new Lazy<IReadOnlyList<SecurityKeyEntry>>(LoadKeys);
  }

  public SigningCredentials GetSigningCredentials()
  {
    var keys = _keys.Value;
    if (keys.Count == 0)
    {
      // This is reached only when no certificate supports RS256 and no development key was set.
      throw new InvalidOperationException("No signing credentials available. On DXP, ensure ICertificateProvider is configured. For local development, call AddDevelopmentSigningCredentials().");
    }

    // Certificates come before the development key in LoadKeys, so a usable certificate always
    // wins over the development key for signing.
    var primary = keys[0];
    return new SigningCredentials(primary.Key, primary.Algorithm);
  }

  public JsonWebKeySet GetJsonWebKeySet()
  {
    var keySet = new JsonWebKeySet();
    foreach (var entry in _keys.Value)
    {
      // Only certificate keys and RSA keys can be turned into a JWK, so any other key type set as
      // DevelopmentKey makes this throw. An RSA key is converted from its public parameters alone,
      // so the private members never reach the published set.
      var jwk = entry.Key switch {
        X509SecurityKey x509 => JsonWebKeyConverter.ConvertFromX509SecurityKey(x509),
        RsaSecurityKey rsa => JsonWebKeyConverter.ConvertFromRSASecurityKey(new RsaSecurityKey(rsa.Rsa?.ExportParameters(false)
          ?? new RSAParameters { Modulus = rsa.Parameters.Modulus, Exponent = rsa.Parameters.Exponent })),
        _ => throw new InvalidOperationException($"Unsupported key type: {entry.Key.GetType().Name}")
      };
      jwk.Use = "sig";
      jwk.Alg = entry.Algorithm;
      jwk.Kid = entry.Key.KeyId;
      keySet.Keys.Add(jwk);
    }

    return keySet;
  }

  public IList<SecurityKey> GetValidationKeys()
  {
    return _keys.Value.Select(e => e.Key).ToList();
  }

  private List<SecurityKeyEntry> LoadKeys()
  {
    var entries = new List<SecurityKeyEntry>();

    // Certificates registered under the "oidc-signing" name are preferred. Only when none exist
    // does it fall back to every certificate the provider lists.
    var certificates = _certificateProvider.Get("oidc-signing");
    if (certificates.Count == 0)
    {
      certificates = _certificateProvider.List();
    }

    foreach (var cert in certificates)
    {
      var securityKey = new X509SecurityKey(cert);
      // A certificate that cannot do RS256 is logged and skipped rather than failing the whole
      // load.
      if (!securityKey.IsSupportedAlgorithm(SecurityAlgorithms.RsaSha256))
      {
        LogUnsupportedCertificate(cert.Subject);
        continue;
      }

      entries.Add(new SecurityKeyEntry(securityKey, SecurityAlgorithms.RsaSha256));
    }

    if (DevelopmentKey is not null)
    {
      entries.Add(new SecurityKeyEntry(DevelopmentKey, SecurityAlgorithms.RsaSha256));
    }

    return entries;
  }

  [LoggerMessage(Level = LogLevel.Warning, Message = "Certificate '{Subject}' does not support RS256 and was skipped for JWT signing.")]
  private partial void LogUnsupportedCertificate(string subject);

  private sealed record SecurityKeyEntry(SecurityKey Key, string Algorithm);
}
