/*
 * Supplies settings to the security setup base class. It is built with no constructor arguments
 * and instead fills its JWT authentication, server and authorization settings from configuration
 * when Startup calls ConfigureEnvironment from its constructor.
 */
using System.Data.Common;
using System.IO;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Marten;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Versioning;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using Npgsql;
using Microsoft.OpenApi.Models;
using Garvovex.ServiceUtils.Configuration;
using Garvovex.ServiceUtils.Logging;
using Garvovex.ServiceUtils.Logging.Serilog;
using Garvovex.ServiceUtils.Persistence.Pgsql;
using Garvovex.ServiceUtils.Security.Cryptography;
using GaltaRen.DataAccess;
using GaltaRen.Sense;
using Garvovex.ServiceUtils.Caching;
using Garvovex.ServiceUtils.Services;
using Garvovex.ServiceUtils.Swagger;
using Garvovex.ServiceUtils.Validation;
using Swashbuckle.AspNetCore.Swagger;

namespace GaltaRen
{
    public class StartupConfigurationService : SecurityConfigurationService
    {
        /// <summary>
        /// Passes null for all three base-constructor arguments; the settings below are assigned
        /// only in ConfigureEnvironment.
        /// </summary>
        public StartupConfigurationService() : base(null, null, null) { }

        public override void ConfigureEnvironment(Microsoft.AspNetCore.Hosting.IWebHostEnvironment env, Microsoft.Extensions.Configuration.IConfiguration configuration)
        {
            // Each call replaces the previously assigned settings with values re-read from the
            // given configuration.
            JwtAuthenticationConfig = configuration.GetSection("JwtAuthentication").Create<JwtAuthenticationConfiguration>();
            ServerConfig = configuration.CreateOrDefault<ServerConfiguration>("Server");
            AuthorizationConfig = configuration.GetSection("Authorization").Create<AuthorizationConfiguration>();
        }
    }
}
