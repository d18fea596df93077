// Stand-in for the CMS certificate provider (EPiServer.Security) and the upstream sign-in options
// (EPiServer.OptimizelyIdentity). Certificates are PFX files named in settings.
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Configuration;

namespace EPiServer.Security
{
    public interface ICertificateProvider
    {
        IReadOnlyList<X509Certificate2> Get(string name);
        IReadOnlyList<X509Certificate2> List();
    }

    /// <summary>Reads EPiServer:Certificates, a list of { Name, Path, Password } entries.</summary>
    public sealed class ConfiguredCertificateProvider : ICertificateProvider
    {
        private readonly IConfiguration _configuration;

        public ConfiguredCertificateProvider(IConfiguration configuration) => _configuration = configuration;

        public IReadOnlyList<X509Certificate2> Get(string name) => Load(name);

        public IReadOnlyList<X509Certificate2> List() => Load(null);

        private List<X509Certificate2> Load(string? name) =>
            _configuration.GetSection("EPiServer:Certificates").GetChildren()
                .Where(entry => name is null || string.Equals(entry["Name"], name, StringComparison.Ordinal))
                .Select(entry => X509CertificateLoader.LoadPkcs12FromFile(entry["Path"]!, entry["Password"]))
                .ToList();
    }
}

namespace EPiServer.OptimizelyIdentity
{
    public class OptimizelyIdentityOptions
    {
        public string Authority { get; set; } = "";
        public string ClientId { get; set; } = "";
        public string ClientSecret { get; set; } = "";
        public string InstanceId { get; set; } = "";
    }
}
