// Example host site: the CMS stand-in, an MCP server with one tool, and the library's embedded
// authorization server in front of it.
using System.ComponentModel;
using EPiServer.StandIn;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Optimizely.Cms.Mcp.Tools.OptimizelyIdentity;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddCmsStandIn(builder.Configuration);
builder.Services.AddMcpServer()
    .WithHttpTransport()
    .WithTools<WhoAmITool>()
    .WithOptimizelyIdentityAuthentication()
    .AddDevelopmentSigningCredentials();

var app = builder.Build();

app.MapCmsStandIn();
app.MapMcpWithOptimizelyIdentity();

app.Run();

public partial class Program;

[McpServerToolType]
public sealed class WhoAmITool
{
    [McpServerTool(Name = "whoami"), Description("Tells who the access token belongs to: subject, name and roles.")]
    public static string WhoAmI(RequestContext<CallToolRequestParams> context)
    {
        var user = context.User;
        var roles = user?.FindAll("role").Select(c => c.Value) ?? [];
        return $"sub={user?.FindFirst("sub")?.Value}; name={user?.FindFirst("preferred_username")?.Value}; roles={string.Join(",", roles)}";
    }
}
