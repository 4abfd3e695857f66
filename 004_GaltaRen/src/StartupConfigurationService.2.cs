/*
 * Supplies the security configuration base class with the JWT authentication, server and
 * authorization settings read from the app configuration, once Startup hands over the built
 * configuration.
 */
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Serialization;
using GaltaRen.Controllers;
using GaltaRen.DataAccess;
using GaltaRen.Sense;
using Garvovex.ServiceUtils.Configuration;
using Garvovex.ServiceUtils.Configuration.Swagger;
using Garvovex.ServiceUtils.Logging;
using Garvovex.ServiceUtils.Persistence.Pgsql;
using Garvovex.ServiceUtils.Services;
using Garvovex.ServiceUtils.Swagger;
using Swashbuckle.AspNetCore.Swagger;
using SecuritySchemeType = Garvovex.ServiceUtils.Configuration.Swagger.SecuritySchemeType;
using Garvovex.ServiceUtils.Persistence.Postgresql;

namespace GaltaRen
{
  public class StartupConfigurationService: SecurityConfigurationService
  {
    /// <summary>
    /// Passes null for all three base constructor arguments. The settings arrive later through
    /// ConfigureEnvironment, which Startup's constructor calls.
    /// </summary>
    public StartupConfigurationService()
      :base(null,null,null)
    {
    }

    public override void ConfigureEnvironment(IHostingEnvironment env, IConfiguration configuration)
    { 
      JwtAuthenticationConfig = configuration.GetSection("JwtAuthentication").Create<JwtAuthenticationConfiguration>();
      // The Server section is read with CreateOrDefault and a null fallback argument, while the
      // other two sections go through GetSection(...).Create.
      ServerConfig = configuration.CreateOrDefault<ServerConfiguration>("Server", null);
      AuthorizationConfig = configuration.GetSection("Authorization").Create<AuthorizationConfiguration>();
    }
  }
}
