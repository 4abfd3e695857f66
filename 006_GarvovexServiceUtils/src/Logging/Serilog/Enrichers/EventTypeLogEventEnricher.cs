/*
 * Serilog enricher that tags each event with an EventType property derived from its message
 * template text, so all events from one template share an id across runs. WithEventType registers
 * it in logger configuration.
 */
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
            // An EventType that is already set is kept; otherwise the hash is written as eight
            // uppercase hex digits.
            logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("EventType", string.Concat(ComputeStableHash(logEvent.MessageTemplate.Text).ToString("X8"))));
        }

        private static uint ComputeStableHash(string text)
        {
            unchecked
            {
                // 32-bit FNV-1a over UTF-16 chars; for example, "a" gives E40C292C.
                uint hash = 2166136261;
                foreach (char c in text)
                {
                    hash = (hash ^ c) * 16777619;
                }
                return hash;
            }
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
