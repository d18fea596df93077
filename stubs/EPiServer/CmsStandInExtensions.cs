// Stand-in for the CMS host itself: what a CMS site would register and map around the library.
// AddCmsStandIn registers the data, cache, localization, certificate, shell and sign-in services;
// MapCmsStandIn runs the schema updaters, maps module controllers, a settings-based sign-in form
// and the admin menu page at the shell root.
using System.Security.Claims;
using System.Text.Encodings.Web;
using EPiServer.Data;
using EPiServer.Data.SchemaUpdates;
using EPiServer.Framework.Cache;
using EPiServer.Framework.Localization;
using EPiServer.OptimizelyIdentity;
using EPiServer.Security;
using EPiServer.Shell;
using EPiServer.Shell.Modules;
using EPiServer.Shell.Navigation;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace EPiServer.StandIn;

public static class CmsStandInExtensions
{
    private const string LoginPath = "/util/login";

    public static IServiceCollection AddCmsStandIn(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddMemoryCache();
        services.AddSingleton<IDatabaseExecutor>(sp => new SqliteDatabaseExecutor(
            sp.GetRequiredService<IConfiguration>().GetConnectionString("EPiServerDB") ?? "Data Source=cms.db"));
        services.AddSingleton<LocalizationService>();
        services.AddSingleton<IObjectInstanceCache, MemoryObjectInstanceCache>();
        services.AddSingleton<ICertificateProvider, ConfiguredCertificateProvider>();
        services.Configure<OptimizelyIdentityOptions>(configuration.GetSection("OptimizelyIdentityOptions"));

        services.AddControllersWithViews();
        services.AddOptions<MvcOptions>().Configure<IOptions<ProtectedModuleOptions>>(
            (mvc, modules) => mvc.Conventions.Add(new ShellModuleRouteConvention(modules.Value)));

        services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
            .AddCookie(options =>
            {
                options.LoginPath = LoginPath;
                options.AccessDeniedPath = LoginPath;
            });
        services.AddAuthorizationBuilder()
            .AddPolicy("episerver:cmsadmin", policy => policy.RequireRole(configuration["EPiServer:AdminRole"] ?? "CmsAdmins"));
        return services;
    }

    public static IEndpointRouteBuilder MapCmsStandIn(this IEndpointRouteBuilder endpoints)
    {
        var services = endpoints.ServiceProvider;
        var modules = services.GetRequiredService<IOptions<ProtectedModuleOptions>>().Value;
        Paths.Options = modules;
        foreach (var updater in services.GetServices<ISchemaUpdater>())
            updater.Update();

        endpoints.MapControllers();
        endpoints.MapGet(LoginPath, (string? returnUrl) => Results.Content(
            $"<!DOCTYPE html><html><body><form method=\"post\"><input type=\"hidden\" name=\"returnUrl\" value=\"{HtmlEncoder.Default.Encode(returnUrl ?? "/")}\">" +
            "<label>User <input name=\"username\"></label> <label>Password <input name=\"password\" type=\"password\"></label> <button>Sign in</button></form></body></html>",
            "text/html"));
        endpoints.MapPost(LoginPath, SignInAsync);
        endpoints.MapGet(modules.ModuleRoot("").TrimEnd('/') + "/", ShowMenuAsync).RequireAuthorization();
        return endpoints;
    }

    /// <summary>Signs in a user listed under EPiServer:Users as { Username, Password, Roles }.</summary>
    private static async Task<IResult> SignInAsync(HttpContext context, IConfiguration configuration)
    {
        var form = await context.Request.ReadFormAsync();
        var user = configuration.GetSection("EPiServer:Users").GetChildren().FirstOrDefault(u =>
            u["Username"] == form["username"].ToString() && u["Password"] == form["password"].ToString());
        if (user is null)
            return Results.Unauthorized();

        var claims = new List<Claim> { new(ClaimTypes.Name, user["Username"]!) };
        claims.AddRange(user.GetSection("Roles").GetChildren().Select(r => new Claim(ClaimTypes.Role, r.Value!)));
        await context.SignInAsync(new ClaimsPrincipal(new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme)));
        var returnUrl = form["returnUrl"].ToString();
        return Results.LocalRedirect(string.IsNullOrEmpty(returnUrl) ? "/" : returnUrl);
    }

    /// <summary>Lists the menu items the signed-in user passes the authorization policy of.</summary>
    private static async Task<IResult> ShowMenuAsync(HttpContext context, IEnumerable<IMenuProvider> providers, IAuthorizationService authorization)
    {
        var links = new List<string>();
        foreach (var item in providers.SelectMany(p => p.GetMenuItems()).OrderBy(i => i.SortIndex))
        {
            if (item.AuthorizationPolicy is not null && !(await authorization.AuthorizeAsync(context.User, item.AuthorizationPolicy)).Succeeded)
                continue;
            var encoder = HtmlEncoder.Default;
            links.Add($"<li data-path=\"{encoder.Encode(item.Path)}\"><a href=\"{encoder.Encode(item.Url)}\">{encoder.Encode(item.Text)}</a></li>");
        }
        return Results.Content($"<!DOCTYPE html><html><body><nav><ul>{string.Concat(links)}</ul></nav></body></html>", "text/html");
    }
}
