/*
 * Configuration hook that registers SequenceLogEventEnricher, so "WithSequence" can be chained in
 * Serilog's enrichment setup.
 */
using System;
using Serilog;
using Serilog.Configuration;

namespace Garvovex.ServiceUtils.Logging.Serilog.Enrichers
{
    public static class SequenceLogEventEnricherExtension
    {
        public static LoggerConfiguration WithSequence(this LoggerEnrichmentConfiguration enrichmentConfiguration)
        {
            if (enrichmentConfiguration == null)
                throw new ArgumentNullException(nameof(enrichmentConfiguration));
            // Each registration gets its own enricher, so each configured logger numbers its
            // events from 1 independently.
            return enrichmentConfiguration.With<SequenceLogEventEnricher>();
        }
    }
}
