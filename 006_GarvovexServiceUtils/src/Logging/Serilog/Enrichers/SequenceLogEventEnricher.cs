/*
 * A Serilog enricher that stamps each event with a running number in a "Num" property.
 */
using Serilog.Core;
using Serilog.Events;

namespace Garvovex.ServiceUtils.Logging.Serilog.Enrichers
{
    public class SequenceLogEventEnricher : ILogEventEnricher
    {
        private int _num;

        public SequenceLogEventEnricher()
        {
            _num = 1;
        }

        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            // The counter advances even when an event already has Num, so the numbering can skip
            // values.
            logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("Num", _num++));
        }
    }
}
