using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using System;

namespace Garvovex.ServiceUtils.Logging.Serilog.Enrichers
{
    public class EventTypeLogEventEnricher : ILogEventEnricher
    {
        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("EventType", string.Concat(logEvent.MessageTemplate.Text.GetHashCode().ToString("X8"))));
        }
    }

    public static class EventTypeLogEventEnricherExtension
    {
        public static LoggerConfiguration WithEventType(this LoggerEnrichmentConfiguration enrichmentConfiguration)
        {
            if (enrichmentConfiguration == null)
            {
                throw new ArgumentNullException(nameof(enrichmentConfiguration));
            }

            return enrichmentConfiguration.With<EventTypeLogEventEnricher>();
        }
    }
}
