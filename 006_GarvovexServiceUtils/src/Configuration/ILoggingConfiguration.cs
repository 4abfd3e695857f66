/*
 * Holds a single Serilog LogEventLevel as the service's logging level setting.
 */
using Serilog.Events;

namespace Garvovex.ServiceUtils.Configuration
{
    public interface ILoggingConfiguration
    {
        LogEventLevel LogLevel { get; set; }
    }
}
