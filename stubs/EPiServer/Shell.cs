// Stand-in for the CMS shell (EPiServer.Shell): protected modules under one root path, the URLs of
// their resources, the menu types, and the routes the shell gives module controllers.
using System.Reflection;
using System.Runtime.CompilerServices;
using EPiServer.Shell.Modules;
using EPiServer.Shell.Services.Rest;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace EPiServer.Shell
{
    public static class Paths
    {
        /// <summary>Set by the stand-in host when it maps its endpoints.</summary>
        internal static ProtectedModuleOptions Options { get; set; } = new();

        /// <summary>The URL of a resource of the module that holds the type, e.g. /EPiServer/McpTools/OAuthClients.</summary>
        public static string ToResource(Type moduleType, string moduleRelativeResourcePath)
        {
            var module = Options.Items.FirstOrDefault(m => m.Assembly == moduleType.Assembly)
                ?? throw new InvalidOperationException($"No protected module holds {moduleType.FullName}.");
            return Options.ModuleRoot(module.Name) + moduleRelativeResourcePath;
        }
    }
}

namespace EPiServer.Shell.Modules
{
    public abstract class ShellModule
    {
        protected ShellModule(ILogger<ShellModule>? logger)
        {
        }
    }

    public sealed record ModuleDetails(string Name, Assembly Assembly);

    public class ProtectedModuleOptions
    {
        public string RootPath { get; set; } = "~/EPiServer/";

        public List<ModuleDetails> Items { get; } = [];

        /// <summary>"~/EPiServer/" and "McpTools" give "/EPiServer/McpTools/".</summary>
        internal string ModuleRoot(string moduleName) => "/" + RootPath.TrimStart('~', '/').TrimEnd('/') + "/" + moduleName + "/";
    }

    /// <summary>
    /// Routes the controllers of each module: a REST store under {root}{module}/stores/{name}/, with
    /// Get and Delete by HTTP method and other actions by name, and any other controller under
    /// {root}{module}/{controller}/{action}, Index also without the action.
    /// </summary>
    internal sealed class ShellModuleRouteConvention : IControllerModelConvention
    {
        private readonly ProtectedModuleOptions _options;

        public ShellModuleRouteConvention(ProtectedModuleOptions options) => _options = options;

        public void Apply(ControllerModel controller)
        {
            var module = _options.Items.FirstOrDefault(m => m.Assembly == controller.ControllerType.Assembly);
            if (module is null)
                return;

            var root = _options.ModuleRoot(module.Name).TrimStart('/');
            var store = controller.ControllerType.GetCustomAttribute<RestStoreAttribute>();
            foreach (var action in controller.Actions)
            {
                var selector = action.Selectors[0];
                if (store is not null)
                {
                    var storeRoot = root + "stores/" + store.StoreName + "/";
                    var (method, template) = action.ActionName switch
                    {
                        "Get" => ("GET", storeRoot + "{id?}"),
                        "Delete" => ("DELETE", storeRoot + "{id}"),
                        "Put" => ("PUT", storeRoot + "{id?}"),
                        "Post" => ("POST", storeRoot),
                        _ => ("POST", storeRoot + action.ActionName)
                    };
                    selector.AttributeRouteModel = new AttributeRouteModel { Template = template };
                    selector.ActionConstraints.Add(new Microsoft.AspNetCore.Mvc.ActionConstraints.HttpMethodActionConstraint([method]));
                    continue;
                }

                var path = root + controller.ControllerName + "/";
                selector.AttributeRouteModel = new AttributeRouteModel { Template = path + action.ActionName };
                if (action.ActionName == "Index")
                {
                    var bare = new SelectorModel(selector) { AttributeRouteModel = new AttributeRouteModel { Template = path.TrimEnd('/') } };
                    action.Selectors.Add(bare);
                }
            }
        }
    }
}

namespace EPiServer.DependencyInjection
{
    public static class ShellServiceCollectionExtensions
    {
        /// <summary>Adds the calling assembly as a protected module with the given name, once.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IServiceCollection TryAddProtectedShellModule(this IServiceCollection services, string name)
        {
            var assembly = Assembly.GetCallingAssembly();
            services.Configure<ProtectedModuleOptions>(options =>
            {
                if (!options.Items.Any(m => m.Name == name))
                    options.Items.Add(new ModuleDetails(name, assembly));
            });
            return services;
        }
    }
}

namespace EPiServer.Shell.Navigation
{
    public interface IMenuProvider
    {
        IEnumerable<MenuItem> GetMenuItems();
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class MenuProviderAttribute : Attribute
    {
    }

    public enum MenuItemAlignment
    {
        Left,
        Right
    }

    public abstract class MenuItem
    {
        protected MenuItem(string text, string path, string url)
        {
            Text = text;
            Path = path;
            Url = url;
        }

        public string Text { get; }
        public string Path { get; }
        public string Url { get; }
        public int SortIndex { get; set; }
        public MenuItemAlignment Alignment { get; set; }
        public string? AuthorizationPolicy { get; set; }
    }

    public class UrlMenuItem : MenuItem
    {
        public UrlMenuItem(string text, string path, string url) : base(text, path, url)
        {
        }
    }
}
