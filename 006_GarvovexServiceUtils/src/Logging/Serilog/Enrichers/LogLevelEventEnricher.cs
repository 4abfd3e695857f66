/*
 * A Serilog enricher that adds a LogLevel property with short upper-case names for each event's
 * level.
 */
using Serilog.Core;
using Serilog.Events;

namespace Garvovex.ServiceUtils.Logging.Serilog.Enrichers
{
    public class LogLevelEventEnricher : ILogEventEnricher
    {
        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            // AddPropertyIfAbsent keeps any LogLevel value the event already carries.
            logEvent.AddPropertyIfAbsent(
                propertyFactory.CreateProperty(
                    "LogLevel", ToText(logEvent.Level)));
        }

        private object ToText(LogEventLevel logEventLevel)
        {
            // Verbose maps to TRACE and Information to INFO, while the other four named levels
            // keep their names in upper case.
            switch (logEventLevel)
            {
                case LogEventLevel.Verbose:
                    return "TRACE";
                case LogEventLevel.Debug:
                    return "DEBUG";
                case LogEventLevel.Information:
                    return "INFO";
                case LogEventLevel.Warning:
                    return "WARN";
                case LogEventLevel.Error:
                    return "ERROR";
                case LogEventLevel.Fatal:
                    return "FATAL";
                default:
                    // A value outside the six named levels falls back to the enum's own text.
                    return logEventLevel.ToString();
            }
        }
    }
}
