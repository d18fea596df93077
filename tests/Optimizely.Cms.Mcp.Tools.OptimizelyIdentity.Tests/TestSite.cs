// Starts the example site against the identity provider stand-in, each on a test server, with a
// database file of its own.
using IdentityProviderStandIn;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.Tests;

public sealed class TestSite : IDisposable
{
    public const string Authority = "http://idp.test";
    public const string ClientId = "example-mcp-client";
    public const string RedirectUri = "http://127.0.0.1:8765/callback";

    public WebApplicationFactory<IdentityProviderProgram> Idp { get; }
    public WebApplicationFactory<Program> Site { get; }
    public string DatabasePath { get; }
    private readonly bool _ownsDatabase;

    public TestSite(string? databasePath = null, Action<IWebHostBuilder>? configure = null)
    {
        _ownsDatabase = databasePath is null;
        DatabasePath = databasePath ?? Path.Combine(Path.GetTempPath(), $"mcp-{Guid.NewGuid():N}.db");
        Idp = new WebApplicationFactory<IdentityProviderProgram>()
            .WithWebHostBuilder(b => b.UseSetting("Issuer", Authority));
        Site = new WebApplicationFactory<Program>().WithWebHostBuilder(b =>
        {
            b.UseSetting("ConnectionStrings:EPiServerDB", "Data Source=" + DatabasePath);
            b.UseSetting("OptimizelyIdentityOptions:Authority", Authority);
            b.ConfigureTestServices(services => services.AddHttpClient("TalroRiaBackchannel")
                .ConfigurePrimaryHttpMessageHandler(() => Idp.Server.CreateHandler()));
            configure?.Invoke(b);
        });
    }

    public HttpClient CreateClient(string baseAddress = "https://localhost") =>
        Site.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri(baseAddress), AllowAutoRedirect = false });

    public void Dispose()
    {
        Site.Dispose();
        Idp.Dispose();
        SqliteConnection.ClearAllPools();
        if (_ownsDatabase)
            File.Delete(DatabasePath);
    }
}
