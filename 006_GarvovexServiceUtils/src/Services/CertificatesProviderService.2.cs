/*
 * Caches certificate providers by source name and builds each one under a retry policy.
 * GetOrCreate looks the source up in a concurrent dictionary. On a miss, it runs the factory
 * synchronously through a Polly wait-and-retry policy that handles any exception. Get only reads
 * the cache and returns null for a source that was never added. Retry settings come from the
 * constructor or default to three retries with a 200 ms base.
 */
using System;
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Polly;
using Polly.Retry;
using Garvovex.ServiceUtils.Persistence.Configuration;
using Garvovex.ServiceUtils.Configuration;
using Garvovex.ServiceUtils.Security.Certificates;

namespace Garvovex.ServiceUtils.Services
{
    public class CertificatesProviderService
    {
        /// <summary>
        /// Used when the constructor gets a null configuration.
        /// </summary>
        private static readonly IRetryPolicyConfiguration<CertificatesProviderService> DefaultPolicyConfig = new RetryPolicyConfiguration<CertificatesProviderService>
        {
            MaxRetries = 3,
            RetryTimeMs = 200
        };
        
        private readonly ConcurrentDictionary<string, ICertificateProvider> _providers;
        private readonly RetryPolicy<ICertificateProvider> _retryPolicy;
        private readonly ILogger<CertificatesProviderService> _logger;
        
        public CertificatesProviderService(ILogger<CertificatesProviderService> logger)
        : this(logger, null)
        {}
        
        public CertificatesProviderService(ILogger<CertificatesProviderService> logger, IRetryPolicyConfiguration<CertificatesProviderService> policyConfig)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _retryPolicy = CreatePolicy(policyConfig ?? DefaultPolicyConfig);
            _providers = new ConcurrentDictionary<string, ICertificateProvider>();
        }
        
        public ICertificateProvider GetOrCreate(string source, Func<ICertificateProvider> factory)
        {
            if(factory == null) throw new ArgumentNullException(nameof(factory));
            
            // A null source makes the dictionary throw ArgumentNullException. If callers race on
            // the same source, the value factory may run more than once but only one result is
            // kept. If the factory still throws after the last retry, that exception propagates
            // and nothing is stored, so the next call tries again.
            return _providers.GetOrAdd(source, (key) =>
            {
                _logger.LogDebug("Adding certificate provider for {source}.", source);

                // NOTE: factory is being invoked in a blocking fashion here.
                return _retryPolicy.Execute(factory);
            });
        }

        public ICertificateProvider Get(string source)
        {
            if(source == null) throw new ArgumentNullException(nameof(source));
            
            _providers.TryGetValue(source, out var provider);
            
            return provider;
        }

        private RetryPolicy<ICertificateProvider> CreatePolicy(IRetryPolicyConfiguration config)
        {
            return Policy<ICertificateProvider>
                .Handle<Exception>()
                .WaitAndRetry(
                    config.MaxRetries,
                    attempt => TimeSpan.FromMilliseconds(Math.Pow(2, attempt) * config.RetryTimeMs),
                    (result, timeSpan, retryCount, context) =>
                    {
                        // Called before each wait; since the policy handles only exceptions, this
                        // logs each failed attempt with its retry count.
                        if (result.Exception != null)
                        {
                            _logger.LogError(result.Exception, "Exception while creating certificate provider, retrying {retryCount}/{maxRetries}", retryCount, config.MaxRetries);
                        }
                    });
        }

    }
}
