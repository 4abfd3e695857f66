/*
 * Configures the web application. The constructor wires the shared logger factory and fills the
 * security settings. ConfigureServices registers MVC with camel-case JSON, API versioning,
 * Swagger, caching, database, configuration-writing and QRS services. Configure then builds the
 * request pipeline. The Postgres settings are read once while services are registered, so changing
 * them later adds no storage services without a restart. Swagger and its UI are switched on only
 * by configuration flags.
 */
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
using Garvovex.ServiceUtils.Validation.Extensions;
using GaltaRen.Extensions;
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

            // The factory is set before the CreateLogger call below, which goes through the same
            // LoggingProvider.
            Garvovex.ServiceUtils.Logging.LoggingProvider.LoggerFactory = loggerFactory;
            _logger = LoggingProvider.CreateLogger<Startup>();

            _logger.LogInformation("{system_info}", new SystemInfo());
            _environment = env;
            // This fills the server, JWT and authorization settings here, so they are in place
            // before the host calls ConfigureServices and Configure.
            StartupConfigurationService.ConfigureEnvironment(env, Configuration);
        }

        /// <summary>
        /// Registers what the controllers and services take. The Marten store and session provider
        /// are registered only when PostgreSQL is configured (with a password); until then the Obrefen
        /// service connects after pg_setup.
        /// </summary>
        public void ConfigureServices(IServiceCollection services)
        {
            IMvcCoreBuilder mvcBuilder = services.AddMvcCore()
                .AddApiExplorer()
                .AddAuthorization()
                .AddDataAnnotations()
                .AddNewtonsoftJson(options =>
                {
                    // Bodies use camelCase property names, and enums travel as their names rather
                    // than numbers.
                    options.SerializerSettings.ContractResolver = new CamelCasePropertyNamesContractResolver();
                    options.SerializerSettings.Converters.Add(new StringEnumConverter());
                });
            services.AddApiVersioning(options =>
            {
                options.ReportApiVersions = true;
                // Requests that carry no version are treated as 1.0, and responses report the
                // supported versions.
                options.AssumeDefaultVersionWhenUnspecified = true;
                options.DefaultApiVersion = new Microsoft.AspNetCore.Mvc.ApiVersion(1, 0);
            });
            services.AddVersionedApiExplorer(options =>
            {
                options.GroupNameFormat = "'v'VVV";
                options.SubstituteApiVersionInUrl = true;
            });
            services.AddSwaggerGen(options =>
            {
                options.SwaggerDoc("v1", new OpenApiInfo { Title = "GaltaRen", Version = ApiVersion });
                options.OperationFilter<SwaggerDefaultValues>();
                options.OperationFilter<ApiGovernanceFilter>();
            });
            StartupConfigurationService.ConfigureServices(services, mvcBuilder);

            services.AddMemoryCache();
            // This is a private MemoryCache, separate from the IMemoryCache that AddMemoryCache
            // registers and ValidationService takes in its constructor. Its entries expire 60
            // seconds after writing, and its options set no size limit.
            services.AddSingleton<ISimpleMemoryCache>(sp => new SimpleMemoryCache(
                new MemoryCache(new MemoryCacheOptions()), sp.GetRequiredService<ILogger<SimpleMemoryCache>>(), 60));
            services.AddValidationService<ValidationService>();
            services.AddSingleton<CertificatesProviderService>();
            services.AddSingleton<IDbConnectionFactory>(sp => new DbConnectionFactory(
                sp.GetRequiredService<CertificatesProviderService>(), sp.GetRequiredService<ILoggerFactory>())
            {
                Cipher = new MachineKeyDataCipher()
            });
            // This points at the same content-root appsettings.json that Program loads with reload
            // on change, so sections written through this service reach IConfiguration once the
            // file changes.
            services.AddSingleton<IConfigurationModifier>(new ConfigurationModifier(Path.Combine(_environment.ContentRootPath, "appsettings.json")));

            // With a null default, postgres is null when the section is absent, and the ?. check
            // then skips registration just as it does for an empty password.
            var postgres = Configuration.CreateOrDefault<PostgresConfiguration>("Postgres", null);
            if (!string.IsNullOrEmpty(postgres?.Password))
            {
                services.AddSingleton<IDocumentStore>(sp => ObrefenProxy.ObrefenConnectionService.CreateDocumentStore(
                    sp.GetRequiredService<IDbConnectionFactory>(), postgres));
                services.AddSingleton<ISessionProvider>(sp => new SessionProvider(() => new UnitOfWork(sp.GetRequiredService<IDocumentStore>())));
            }
            // GetService rather than GetRequiredService lets this resolve with a null session
            // provider when the store above was not registered.
            services.AddSingleton<ObrefenProxy.IObrefenConnectionService>(sp => new ObrefenProxy.ObrefenConnectionService(
                sp.GetService<ISessionProvider>(), sp.GetRequiredService<IDbConnectionFactory>(), Configuration));
            services.AddSingleton<IDataConnectionService, PGConnectionService>();
            services.AddSingleton<IQrsConnectionService, QrsConnectionService>();
            services.AddQrsHttpClient(Configuration.CreateOrDefault<QrsConfiguration>("QRS"));
        }

        public void Configure(IApplicationBuilder app, IWebHostEnvironment env, Microsoft.Extensions.Hosting.IHostApplicationLifetime appLifetime, IApiVersionDescriptionProvider provider)
        {
            StartupConfigurationService.Configure(app);

            app.Use(async (context, nextMiddleware) =>
            {
                // OnStarting runs just before headers are sent, so this no-cache value replaces
                // any Cache-Control that later handlers set.
                context.Response.OnStarting(() =>
                {
                    context.Response.Headers[HeaderNames.CacheControl] = "no-store, no-cache, max-age=0";
                    return Task.CompletedTask;
                });
                // It is registered before routing, so endpoint responses pass through this
                // middleware.
                await nextMiddleware();
            });

            app.UseRouting();
            app.UseEndpoints(routes =>
            {
                // With this pattern, a request to / maps to Index on HomeController, and
                // /Foo/Bar/5 maps to Bar on FooController with id 5.
                routes.MapControllerRoute(
                    name: "default",
                    pattern: "{controller=Home}/{action=Index}/{id?}");
            });

            // bool.Parse needs Swagger:Enable to be present and to read true or false in any
            // letter case; otherwise startup throws here.
            if (bool.Parse(Configuration["Swagger:Enable"]))
            {
                app.UseSwagger();

                // The UI is added only when the Swagger document endpoint is also enabled.
                if (bool.Parse(Configuration["Swagger:EnableUi"]))
                {
                    app.UseSwaggerUI(options =>
                    {
                        // Build a swagger end-point for each discovered API version
                        foreach (var description in provider.ApiVersionDescriptions)
                        {
                            // Each version group gets an endpoint at
                            // /swagger/{group}/swagger.json, labelled with the group name in upper
                            // case.
                            options.SwaggerEndpoint($"/swagger/{description.GroupName}/swagger.json", description.GroupName.ToUpperInvariant());
                        }
                    });
                }
            }
        }
    }
}
