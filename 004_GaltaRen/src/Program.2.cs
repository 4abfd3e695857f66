/*
 * Builds and runs a Kestrel web host rooted at the folder of the running assembly. It layers JSON,
 * command-line and environment configuration, adds Serilog logging and the startup configuration
 * service, then hands control to Startup. While configuration is assembled, LOGPATH is set in the
 * process environment from a /LogPath= argument or from the Server:Environment:LOGPATH setting.
 */
using Microsoft.AspNetCore.Hosting;
using Garvovex.ServiceUtils.Configuration;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Garvovex.ServiceUtils.Logging.Serilog;
using Microsoft.Extensions.Configuration;

namespace GaltaRen
{
  public class Program
  {
    public static void Main(string[] args)
      {
      var applicationEntryDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
      var host = new WebHostBuilder()
        .UseKestrel()
        .UseContentRoot(applicationEntryDirectory)
        .ConfigureAppConfiguration((hostingContext, config) =>
        {
        var env = hostingContext.HostingEnvironment;
        config.SetBasePath(env.ContentRootPath);
        // Later sources override earlier ones, so environment variables win over command-line
        // values, which win over the JSON files.
        config.AddJsonFile("appsettings.json", optional: true, reloadOnChange: true);
        config.AddJsonFile($"appsettings.{env.EnvironmentName}.json", optional: true, reloadOnChange: true);
        config.AddCommandLine(args);
        config.AddEnvironmentVariables();
        UpdateLogPath(args, config);
      })
      .ConfigureLogging((hostingContext, logging) =>
      {
        SerilogBootStrapper.ConfigureLogging(logging, hostingContext.Configuration);
      })
      .ConfigureServices(services =>
      {
        services.AddSingleton<IStartupConfigurationService, StartupConfigurationService>();
      })
      .UseStartup<Startup>()
      .Build();
      host.Run();
    }

    private static void UpdateLogPath(string[] args, IConfigurationBuilder config)
    {
      // Scripts must be able to set the log path. If a log path has been specified in configuration file
      // use it but override it if a path has been passed in.
      var c = config.Build();
      var configuredPath = Environment.ExpandEnvironmentVariables(c["Server:Environment:LOGPATH"] ?? string.Empty);
      // Removes the 9-character prefix, so "/LogPath=D:\logs" yields "D:\logs". Only the first
      // matching argument counts, and a bare "/LogPath=" yields an empty path that still takes
      // precedence over the configured one.
      var pathFromCommandline = args.FirstOrDefault(s => s.StartsWith("/LogPath="))?.Remove(0, 9);
      if (pathFromCommandline != null)
      {
        Environment.SetEnvironmentVariable("LOGPATH", pathFromCommandline);
      }
      else 
      {
        Environment.SetEnvironmentVariable("LOGPATH", configuredPath);
      }
    }
  }
}
