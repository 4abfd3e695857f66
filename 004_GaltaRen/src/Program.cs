/*
 * Starts the web host on Kestrel with the executable's folder as content root and layers
 * configuration from two optional JSON files, command-line arguments and environment variables. It
 * hooks Serilog to that configuration and hands the rest of setup to Startup. While configuration
 * is being assembled, UpdateLogPath resolves a log folder and publishes it as the LOGPATH process
 * environment variable.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using GaltaRen;
using Garvovex.ServiceUtils.Configuration;
using Garvovex.ServiceUtils.Logging.Serilog;

namespace GaltaRen
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var appDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            
            var host = new WebHostBuilder()
                .UseKestrel()
                .UseContentRoot(appDirectory)
                .ConfigureAppConfiguration((hostingContext, config) =>
                {
                    var env = hostingContext.HostingEnvironment;
                    
                    config
                        .SetBasePath(env.ContentRootPath)
                        .AddJsonFile("appsettings.json", true, true)
                        .AddJsonFile($"appsettings.{env.EnvironmentName}.json", true, true)
                        .AddCommandLine(args)
                        .AddEnvironmentVariables();

                    // This runs inside the configuration callback after every source above has
                    // been added, so the snapshot it builds sees all of them.
                    UpdateLogPath(args, config);
                })
            .ConfigureLogging((hostingContext, logging) =>
            {
                SerilogBootStrapper.ConfigureLogging(logging, hostingContext.Configuration);
            })
                .ConfigureServices(services =>
                {
                    services.AddSingleton<IStartupConfigurationService, StartupConfigurationService>();
                }).UseStartup<Startup>()
                .Build();

            host.Run();
        }

        /// <summary>
        /// Load the logpath configuration and use it and use it to update the logpath without excessive string replace
        /// </summary>
        /// <param name="args"></param>
        /// <param name="config"></param>
        private static void UpdateLogPath(string[] args, IConfigurationBuilder config)
        {
            // This builds a temporary snapshot of the sources added so far, only to read the log
            // path.
            var configBuilt = config.Build();
            
            // A missing Server:Environment:LOGPATH reads as an empty path.
            var logPath = Environment.ExpandEnvironmentVariables(configBuilt["Server:Environment:LOGPATH"] ?? string.Empty);

            // A case-sensitive /LogPath= argument wins over the configured value. Remove(0, 9)
            // strips that nine-character prefix, so /LogPath=D:\logs yields D:\logs, and only the
            // first such argument counts.
            var logPathOverride = args.FirstOrDefault(s => s.StartsWith("/LogPath="))?.Remove(0, 9) ?? logPath;

            Environment.SetEnvironmentVariable("LOGPATH", logPathOverride);
        }
    }
}
