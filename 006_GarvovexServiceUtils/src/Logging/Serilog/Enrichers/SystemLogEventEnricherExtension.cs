/*
 * Configuration hook that registers SystemLogEventEnricher, so Serilog's enrichment setup can
 * chain "WithSystemVariables".
 */
using System;
using Serilog;
using Serilog.Configuration;

namespace Garvovex.ServiceUtils.Logging.Serilog.Enrichers
{
    public static class SystemLogEventEnricherExtension
    {
        /// <summary>
        ///     Used for adding system specific information on the context
        /// </summary>
        public static LoggerConfiguration WithSystemVariables(this LoggerEnrichmentConfiguration enrichmentConfiguration)
        {
            if (enrichmentConfiguration == null)
                throw new ArgumentNullException(nameof(enrichmentConfiguration));
            // Serilog builds the enricher through its parameterless constructor, which creates the
            // SystemInfoProvider.
            return enrichmentConfiguration.With<SystemLogEventEnricher>();
        }
    }
}
