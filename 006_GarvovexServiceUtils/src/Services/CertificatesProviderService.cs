/*
 * Caches one ICertificateProvider per source string and creates it on first request by calling a
 * caller-supplied factory under a Polly retry policy. Every exception the factory throws is logged
 * and retried. The delay before retry n is 2^n times RetryTimeMs, so the defaults of 3 retries and
 * 200 ms wait 400, 800 and 1600 ms. If the first attempt and every retry fail, the last exception
 * leaves GetOrCreate and nothing is cached. Get only reads the cache and returns null for a source
 * that was never created.
 */
using Microsoft.Extensions.Logging;
using Polly;
using Polly.Retry;
using Garvovex.ServiceUtils.Configuration;
using Garvovex.ServiceUtils.Persistence.Configuration;
using Garvovex.ServiceUtils.Security.Certificates;
using System;
using System.Collections.Concurrent;

namespace Garvovex.ServiceUtils.Services
{
    public class CertificatesProviderService
    {
        private readonly ConcurrentDictionary<string, ICertificateProvider> _providers;
        private readonly RetryPolicy<ICertificateProvider> _retryPolicy;
        private readonly ILogger<CertificatesProviderService> _logger;
        /// <summary>
        /// Used when the two-argument constructor receives a null configuration.
        /// </summary>
        private static readonly IRetryPolicyConfiguration<CertificatesProviderService> DefaultPolicyConfig = new RetryPolicyConfiguration<CertificatesProviderService>
        {
            MaxRetries = 3,
            RetryTimeMs = 200,
        };

        public CertificatesProviderService(ILogger<CertificatesProviderService> logger) : this(logger, null)
        {
        }

        public CertificatesProviderService(ILogger<CertificatesProviderService> logger, IRetryPolicyConfiguration<CertificatesProviderService> policyConfig)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _retryPolicy = CreatePolicy(policyConfig ?? DefaultPolicyConfig);
            _providers = new ConcurrentDictionary<string, ICertificateProvider>();
        }

        public ICertificateProvider GetOrCreate(string source, Func<ICertificateProvider> factory)
        {
            if (factory == null)
            {
                throw new ArgumentNullException(nameof(factory));
            }
            // ConcurrentDictionary may run this value factory more than once for the same source
            // under concurrent calls, though it stores only one result. A null source makes
            // GetOrAdd throw ArgumentNullException.
            return _providers.GetOrAdd(source, (key) =>
            {
                _logger.LogDebug("Adding certificate provider for {source}.", source);
                return _retryPolicy.Execute(factory);
            });
        }

        public ICertificateProvider Get(string source)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }
            _providers.TryGetValue(source, out ICertificateProvider value);
            return value;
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
                                            // The policy handles only exceptions, so this logs the
                                            // exception that triggered each retry, for example
                                            // "retrying 2/3".
                                            if (result.Exception != null)
                                            {
                                                _logger.LogError(result.Exception, "Exception while creating certificate provider, retrying {retryCount}/{maxRetries}", retryCount, config.MaxRetries);
                                            }
                                        });
        }
    }
}
