/*
 * Configuration hook that registers LogLevelEventEnricher, so "WithLogLevel" can be chained in
 * Serilog's enrichment setup.
 */
using System;
using Serilog;
using Serilog.Configuration;

namespace Garvovex.ServiceUtils.Logging.Serilog.Enrichers
{
    public static class LogLevelEventEnricherExtension
    {
        public static LoggerConfiguration WithLogLevel(this LoggerEnrichmentConfiguration enrichmentConfiguration)
        {
            if (enrichmentConfiguration == null)
                throw new ArgumentNullException(nameof(enrichmentConfiguration));
            // Serilog creates the enricher instance itself from its parameterless constructor.
            return enrichmentConfiguration.With<LogLevelEventEnricher>();
        }
    }
}
