/*
 * The host uses this class at startup. Its constructor sets the shared logger factory, logs system
 * information and has the startup configuration service read settings. Configure then builds the
 * request pipeline from the service's own middleware, a no-cache response header, MVC routing and
 * optional Swagger endpoints.
 */
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using GaltaRen.Controllers;
using GaltaRen.DataAccess;
using GaltaRen.Sense;
using Garvovex.ServiceUtils.Configuration;
using Garvovex.ServiceUtils.Logging;
using Garvovex.ServiceUtils.Persistence.Pgsql;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.AspNetCore.Mvc.Versioning;
using Newtonsoft.Json;
using Garvovex.ServiceUtils.Configuration.Swagger;
using Swashbuckle.AspNetCore.Swagger;
using Garvovex.ServiceUtils.Persistence.Postgresql;
using Garvovex.ServiceUtils.Swagger;
using Marten;
using Garvovex.ServiceUtils.Logging.Serilog;

namespace GaltaRen
{
  public class Startup
  {
    private readonly IHostingEnvironment _environment;
    private readonly ILogger _logger;
    private const string ApiVersion = "1.0.0";

    public Startup(IHostingEnvironment env,
      ILoggerFactory loggerFactory,
      IStartupConfigurationService startupConfigurationService,
      IConfiguration configuration )
    {
      StartupConfigurationService = startupConfigurationService;
      Configuration = configuration;
      // Must be set before CreateLogger below, which takes its loggers from this factory.
      LoggingProvider.LoggerFactory = loggerFactory;
      _logger = LoggingProvider.CreateLogger<Startup>();
      _logger.LogInformation("{system_info}", new SystemInfo());
      _environment = env;
      StartupConfigurationService.ConfigureEnvironment(env, Configuration);
   }

    public IConfiguration Configuration { get; }

    private IStartupConfigurationService StartupConfigurationService { get; }
    
    // This method gets called by the runtime. Use this method to configure the HTTP request pipeline
    public void Configure(IApplicationBuilder app, IHostingEnvironment env, IApplicationLifetime appLifetime, IApiVersionDescriptionProvider provider)
    {
      StartupConfigurationService.Configure(app);

      app.Use(async (context, nextMiddleware) =>
      {
        // OnStarting runs just before headers are sent, the last point where they can still be
        // added. It is registered for every request that reaches this middleware, which comes
        // after anything StartupConfigurationService.Configure put ahead of it.
        context.Response.OnStarting(() =>
        {
          context.Response.Headers.Add("Cache-Control", new StringValues("no-store, no-cache, max-age=0"));
          return System.Threading.Tasks.Task.CompletedTask;
        });
        await nextMiddleware();
      });
      
      app.UseMvc(routes =>
       {
        // With both defaults, "/" goes to Setup's Index action and "/Reports" to Reports' Index
        // action.
        routes.MapRoute("default", "{controller=Setup}/{action=Index}");
       });

       // Swagger:Enable must exist and read true or false, otherwise bool.Parse throws and startup
       // fails. Swagger:EnableUi is read only when this value is true.
       var enableSwagger = bool.Parse(Configuration["Swagger:Enable"]);
       if (enableSwagger)
       {
        // Enable middleware to serve generated Swagger as a JSON endpoint.
        app.UseSwagger();
        var enableSwaggerUi = bool.Parse(Configuration["Swagger:EnableUi"]);
        if (enableSwaggerUi)
        {
            app.UseSwaggerUI(options =>
            {
              foreach( var description in provider.ApiVersionDescriptions )
              {
                // Adds one UI entry per API version group, so group "v1" points at
                // /swagger/v1/swagger.json and is labelled "V1".
                options.SwaggerEndpoint( $"/swagger/{description.GroupName}/swagger.json", description.GroupName.ToUpperInvariant() );
              }
            });
        }
       }
    }
  }
}
