/*
 * A Serilog enricher that attaches user, domain, service user and machine name to every log event,
 * taking the values from a SystemInfoProvider.
 */
using Garvovex.ServiceUtils.Logging.Serilog.InformationProviders;
using Serilog.Core;
using Serilog.Events;

namespace Garvovex.ServiceUtils.Logging.Serilog.Enrichers
{
    public class SystemLogEventEnricher : ILogEventEnricher
    {
        private readonly ISystemInfoProvider _info;

        public SystemLogEventEnricher()
        {
            // Each enricher creates one provider and reads its properties again for every event.
            _info = new SystemInfoProvider();
        }

        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            // AddPropertyIfAbsent keeps any of these four properties that the event already
            // carries.
            logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("User", _info.User));
            logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("Domain", _info.Domain));
            logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("ServiceUser", _info.ServiceUser));
            logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("MachineName", _info.MachineName));
        }
    }
}
