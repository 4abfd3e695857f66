/*
 * Builds the global Serilog logger from application configuration and plugs it into Microsoft
 * logging.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Serilog;

namespace Garvovex.ServiceUtils.Logging.Serilog
{
    public static class SerilogBootStrapper
    {
        public static void ConfigureLogging(ILoggingBuilder logging, IConfiguration configuration)
        {
            Log.Logger = new LoggerConfiguration()
                .ReadFrom.Configuration(configuration)
                .CreateLogger();

            // Without a logger argument this uses Log.Logger, so it must come after the assignment
            // above.
            logging.AddSerilog();
        }
    }
}
