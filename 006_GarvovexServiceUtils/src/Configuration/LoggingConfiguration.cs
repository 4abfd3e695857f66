/*
 * Bindable Serilog settings: minimum level, log path, file size limit, rolling interval,
 * roll-on-size switch and single-line exception output.
 */
using Serilog.Events;
using Serilog;

namespace Garvovex.ServiceUtils.Configuration
{
    public class LoggingConfiguration
    {
        public LogEventLevel LogMinimumLevel { get; set; }

        public int FileSizeLimitBytes { get; set; }

        public RollingInterval RollingInterval { get; set; }

        public bool RollOnFileSizeLimit { get; set; }

        public bool OneLineException { get; set; }
        public string LogPath { get; set; }


    }
}
