using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Garvovex.ServiceUtils.Configuration;
using Garvovex.ServiceUtils.Logging;
using Garvovex.ServiceUtils.Persistence.Pgsql;
using Garvovex.ServiceUtils.Security.Cryptography;
using GaltaRen.DataAccess;
using GaltaRen.Sense;
using Marten;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Garvovex.ServiceUtils.Services;
using Garvovex.ServiceUtils.Swagger;
using Microsoft.AspNetCore.Mvc.Versioning;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Net.Http.Headers;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.Swagger;
using Npgsql;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace GaltaRen
{
    // ReSharper disable once ClassNeverInstantiated.Global
    public class Startup
    {
        // ReSharper disable once MemberCanBePrivate.Global
        public IConfiguration Configuration { get; }
        private const string ApiVersion = "1.0.0";
        private readonly IWebHostEnvironment _environment;
        private readonly ILogger _logger;
        private IStartupConfigurationService StartupConfigurationService { get; }

        public Startup(IWebHostEnvironment env, ILoggerFactory loggerFactory, IStartupConfigurationService startupConfigurationService, IConfiguration configuration)
        {
            StartupConfigurationService = startupConfigurationService;
            Configuration = configuration;

            // The shared factory must be set before CreateLogger on the next line.
            Garvovex.ServiceUtils.Logging.LoggingProvider.LoggerFactory = loggerFactory;
            _logger = LoggingProvider.CreateLogger<Startup>();

            _logger.LogInformation("{system_info}", new SystemInfo());
            _environment = env;
            // Fills the security configuration while Startup is constructed, before Configure
            // runs.
            StartupConfigurationService.ConfigureEnvironment(env, Configuration);
        }

        public void Configure(IApplicationBuilder app, IWebHostEnvironment env, Microsoft.Extensions.Hosting.IHostApplicationLifetime appLifetime, IApiVersionDescriptionProvider provider)
        {
            // Shared service setup runs first, ahead of the header middleware and routing.
            StartupConfigurationService.Configure(app);

            app.Use(async (context, nextMiddleware) =>
            {
                // Headers are added just before the response starts, after later middleware and
                // controllers have run, so every response leaving this pipeline is marked as not
                // cacheable.
                context.Response.OnStarting(() =>
                {
                    context.Response.Headers.Add(HeaderNames.CacheControl, "no-store, no-cache, max-age=0");
                    return Task.CompletedTask;
                });
                await nextMiddleware();
            });

            // Routing must be registered before UseEndpoints. The default route maps
            // /Controller/Action/id, with Home and Index as fallbacks.
            app.UseRouting();
            app.UseEndpoints(routes =>
            {
                routes.MapControllerRoute(
                    name: "default",
                    pattern: "{controller=Home}/{action=Index}/{id?}");
            });

            // Swagger:Enable must be "true" or "false"; bool.Parse throws on a missing value and
            // stops startup. Swagger:EnableUi is read only when Swagger:Enable is true.
            if (bool.Parse(Configuration["Swagger:Enable"]))
            {
                app.UseSwagger();

                if (bool.Parse(Configuration["Swagger:EnableUi"]))
                {
                    app.UseSwaggerUI(options =>
                    {
                        // Build a swagger end-point for each discovered API version
                        foreach (var description in provider.ApiVersionDescriptions)
                        {
                            // One UI entry per API version group. For example, group "v1" gives
                            // /swagger/v1/swagger.json labelled "V1".
                            options.SwaggerEndpoint($"/swagger/{description.GroupName}/swagger.json", description.GroupName.ToUpperInvariant());
                        }
                    });
                }
            }
        }
    }
}
