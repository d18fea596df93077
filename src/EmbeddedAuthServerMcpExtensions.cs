/*
 * Registers an embedded OAuth authorization server for an MCP server and secures the MCP endpoint
 * with it. Options are bound from configuration and checked at startup, and the signing, state and
 * minting services are added as singletons. A scoped database state store is registered along with
 * its schema updater and a cleanup hosted service. The "McpAuth" scheme forwards authentication to
 * a JWT bearer scheme that validates each token against the issuer and audience derived for the
 * current request. WithEmbeddedAuthServer must run during service registration.
 * MapMcpWithOptimizelyIdentity, or MapEmbeddedAuthEndpoints plus RequireEmbeddedAuthAuthorization,
 * must run afterwards on the built app's routes.
 */
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using ModelContextProtocol.AspNetCore.Authentication;
using ModelContextProtocol.Authentication;
using Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.Admin;
using Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.Authentication;
using Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.Authentication.EmbeddedAuthServer;
using Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.Authentication.EmbeddedAuthServer.Internal;
using EPiServer.DependencyInjection;

namespace Optimizely.Cms.Mcp.Tools.OptimizelyIdentity;

public static class EmbeddedAuthServerMcpExtensions
{
    public static IMcpServerBuilder WithEmbeddedAuthServer<TProvider>(
        this IMcpServerBuilder builder,
        Action<EmbeddedAuthServerOptions>? configure = null)
        where TProvider : class, IUpstreamIdentityProvider
    {
        builder.Services.AddSingleton<IUpstreamIdentityProvider, TProvider>();
        builder.WithEmbeddedAuthServer();
        if (configure is not null)
            builder.Services.Configure(configure);
        return builder;
    }

    public static IMcpServerBuilder WithEmbeddedAuthServer(this IMcpServerBuilder builder)
    {
        var services = builder.Services;

        services.AddOptions<EmbeddedAuthServerOptions>()
            .BindConfiguration("Optimizely:Cms:Mcp:Authentication")
            .Validate(o => EmbeddedAuthServerOptions.IsValidBaseUrl(o.BaseUrl),
                $"{nameof(EmbeddedAuthServerOptions)}.BaseUrl must be an absolute HTTPS URL without a path, query or fragment, e.g. https://example.com.")
            .ValidateOnStart();

        services.TryAddSingleton<SigningCredentialsProvider>();
        services.TryAddSingleton<HmacStateService>();
        services.TryAddSingleton<JwtMintingService>();

        services.TryAddSingleton<IRedirectUriValidator, DefaultRedirectUriValidator>();

        services.TryAddScoped<IOAuthStateStore, DbOAuthStateStore>();
        // TryAddEnumerable keeps repeated calls from registering the same schema updater twice.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<EPiServer.Data.SchemaUpdates.ISchemaUpdater, OAuthSchemaUpdater>());
        services.AddHostedService<OAuthStateCleanupService>();

        services.AddHttpClient("TalroRiaBackchannel")
            .AddStandardResilienceHandler();

        services.TryAddSingleton<IClientIdMetadataResolver, ClientIdMetadataResolver>();
        // This named client used for client metadata lookups gets its primary handler from
        // SsrfSafeSocketsHandler.Create instead of the default handler.
        services.AddHttpClient(ClientIdMetadataResolver.HttpClientName)
            .ConfigurePrimaryHttpMessageHandler(SsrfSafeSocketsHandler.Create);

        services.AddAuthentication()
            .AddJwtBearer(McpDefaults.McpEmbeddedAuthScheme, _ => { })
            .AddMcp(options =>
            {
                // The MCP scheme delegates authenticate calls to the JWT scheme but keeps its own
                // challenge handling.
                options.ForwardAuthenticate = McpDefaults.McpEmbeddedAuthScheme;
            });

        services.AddOptions<JwtBearerOptions>(McpDefaults.McpEmbeddedAuthScheme)
            .Configure<SigningCredentialsProvider, IOptionsMonitor<EmbeddedAuthServerOptions>, ILoggerFactory>(
                (jwtOptions, signingCredentialsProvider, authServerOptions, loggerFactory) =>
                {
                    // Turning off claim mapping keeps JWT claim names such as "sub" as issued,
                    // which is why "sub" and "role" are used directly as the name and role claim
                    // types.
                    jwtOptions.MapInboundClaims = false;
                    jwtOptions.TokenValidationParameters.NameClaimType = "sub";
                    jwtOptions.TokenValidationParameters.RoleClaimType = "role";
                    jwtOptions.TokenValidationParameters.ValidateAudience = true;
                    jwtOptions.TokenValidationParameters.ValidateIssuer = true;

                    // This runs when the named options are first built, not on every request.
                    if (string.IsNullOrWhiteSpace(authServerOptions.CurrentValue.BaseUrl))
                    {
                        loggerFactory.CreateLogger("Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.EmbeddedAuthServer")
                            .LogWarning("EmbeddedAuthServerOptions.BaseUrl is not configured. Issuer and audience will be derived from each request URL. Set BaseUrl for production deployments.");
                    }

                    jwtOptions.Events = new JwtBearerEvents
                    {
                        OnMessageReceived = async context =>
                        {
                            // Status code pages are disabled for the request so a 401 or 403 from
                            // this scheme is not replaced by a generated page.
                            var statusCodePages = context.HttpContext.Features.Get<Microsoft.AspNetCore.Diagnostics.IStatusCodePagesFeature>();
                            if (statusCodePages is not null)
                                statusCodePages.Enabled = false;

                            var authorization = context.HttpContext.Request.Headers.Authorization.ToString();
                            const string bearerPrefix = "Bearer ";
                            // The prefix match ignores case, so "bearer abc" is accepted. Without
                            // the prefix, or with an empty token, the event returns without a
                            // result and the handler's default processing takes over.
                            if (!authorization.StartsWith(bearerPrefix, StringComparison.OrdinalIgnoreCase))
                                return;

                            // For "Bearer abc " the token becomes "abc".
                            var token = authorization[bearerPrefix.Length..].Trim();
                            if (string.IsNullOrEmpty(token))
                                return;

                            // The shared validation parameters are cloned so the per-request keys,
                            // issuer and audience never leak into other requests.
                            var validationParameters = context.Options.TokenValidationParameters.Clone();
                            // Signing keys are fetched from the provider on every request rather
                            // than fixed when the options are built.
                            validationParameters.IssuerSigningKeys = signingCredentialsProvider.GetValidationKeys();
                            var request = context.HttpContext.Request;
                            var options = authServerOptions.CurrentValue;
                            // Issuer and audience come from the current options and request, so
                            // they follow the request URL when BaseUrl is empty.
                            validationParameters.ValidIssuer = options.GetIssuer(request);
                            validationParameters.ValidAudience = options.GetAudience(request);

                            var handler = new Microsoft.IdentityModel.JsonWebTokens.JsonWebTokenHandler
                            {
                                MapInboundClaims = context.Options.MapInboundClaims
                            };

                            // Validation happens here rather than in the handler's normal path.
                            // context.Success with the built principal ends authentication for the
                            // request.
                            var validationResult = await handler.ValidateTokenAsync(token, validationParameters);
                            if (validationResult.IsValid)
                            {
                                context.Principal = new System.Security.Claims.ClaimsPrincipal(validationResult.ClaimsIdentity);
                                context.Success();
                            }
                            else
                            {
                                // A generic exception is used when the validation result carries
                                // none, so Fail always receives an error.
                                context.Fail(validationResult.Exception ?? new SecurityTokenValidationException("Token validation failed."));
                            }
                        }
                    };
                });

        // The name "McpAuth" matches the scheme the McpEmbeddedAuth policy uses, so these events
        // apply to that scheme.
        services.AddOptions<McpAuthenticationOptions>(McpAuthenticationDefaults.AuthenticationScheme)
            .Configure<IOptionsMonitor<EmbeddedAuthServerOptions>>((mcpOptions, authServerOptions) =>
            {
                mcpOptions.Events = new McpAuthenticationEvents
                {
                    OnResourceMetadataRequest = context =>
                    {
                        var request = context.HttpContext.Request;
                        var options = authServerOptions.CurrentValue;

                        // The resource and authorization server published here come from the same
                        // GetAudience and GetIssuer calls used for token validation, so clients
                        // discover exactly the values their tokens are checked against.
                        context.ResourceMetadata = new ProtectedResourceMetadata
                        {
                            Resource = options.GetAudience(request),
                            AuthorizationServers = { options.GetIssuer(request) },
                            ScopesSupported = { "mcp:tools" }
                        };

                        return Task.CompletedTask;
                    }
                };
            });

        services.AddAuthorizationBuilder()
            .AddPolicy(McpDefaults.McpEmbeddedAuthPolicy, policy =>
            {
                policy.AuthenticationSchemes.Add(McpAuthenticationDefaults.AuthenticationScheme);
                policy.RequireAuthenticatedUser();
            });

        services.AddControllers()
            .ConfigureApplicationPartManager(manager =>
            {
                manager.FeatureProviders.Add(new McpToolsControllerFeatureProvider());
            });

        services.TryAddProtectedShellModule(OAuthClientsModule.ModuleName);
        services.TryAddTransient<OAuthClientsModule>();
        services.AddTransient<EPiServer.Shell.Navigation.IMenuProvider, OAuthClientsMenuProvider>();

        return builder;
    }

    public static TBuilder RequireEmbeddedAuthAuthorization<TBuilder>(this TBuilder builder)
        where TBuilder : IEndpointConventionBuilder
    {
        builder.RequireAuthorization(McpDefaults.McpEmbeddedAuthPolicy);
        return builder;
    }

    public static IMcpServerBuilder AddDevelopmentSigningCredentials(this IMcpServerBuilder builder)
    {
        // A new 2048-bit RSA key is generated each time this method runs and is held only in
        // memory, so it does not carry over between process starts.
        var rsa = System.Security.Cryptography.RSA.Create(2048);
        var key = new RsaSecurityKey(rsa) { KeyId = "development-mcp-signing-key" };

        // AddSingleton is used instead of TryAddSingleton. When this is called after
        // WithEmbeddedAuthServer, the later registration is the one resolved; when called before,
        // TryAddSingleton skips its own registration.
        builder.Services.AddSingleton(sp =>
        {
            if (!sp.GetRequiredService<IWebHostEnvironment>().IsDevelopment())
            {
                sp.GetRequiredService<ILoggerFactory>()
                    .CreateLogger("Optimizely.Cms.Mcp.Tools.OptimizelyIdentity.EmbeddedAuthServer")
                    .LogWarning("Development signing credentials are enabled in a non-development environment. Do not use AddDevelopmentSigningCredentials() in production.");
            }

            // The provider is built through ActivatorUtilities so its other constructor
            // dependencies still come from the container.
            var provider = ActivatorUtilities.CreateInstance<SigningCredentialsProvider>(sp);
            provider.DevelopmentKey = key;
            return provider;
        });

        return builder;
    }

    public static IEndpointRouteBuilder MapEmbeddedAuthEndpoints(this IEndpointRouteBuilder endpoints)
    {
        OAuthEndpoints.MapEmbeddedAuthEndpoints(endpoints);
        return endpoints;
    }

    public static IEndpointConventionBuilder MapMcpWithOptimizelyIdentity(this IEndpointRouteBuilder endpoints)
    {
        // Options are read once at mapping time, so a later change to ResourcePath does not move
        // the mapped MCP endpoint.
        var options = endpoints.ServiceProvider.GetRequiredService<IOptionsMonitor<EmbeddedAuthServerOptions>>().CurrentValue;
        var resourcePath = options.ResourcePath;

        endpoints.MapEmbeddedAuthEndpoints();
        return endpoints.MapMcp(resourcePath).RequireOptimizelyIdentityAuthorization();
    }
}
