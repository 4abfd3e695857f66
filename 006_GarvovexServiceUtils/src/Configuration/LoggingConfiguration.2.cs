/*
 * StringEnumConverter makes Newtonsoft.Json read and write LogLevel by name, such as "Warning",
 * rather than by its number.
 */
using JetBrains.Annotations;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Serilog.Events;

namespace Garvovex.ServiceUtils.Configuration
{
    public class LoggingConfiguration : ILoggingConfiguration
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public LogEventLevel LogLevel { get; set;  }
    }
}
