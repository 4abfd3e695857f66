/*
 * Registers a typed HTTP client for the QRS REST client. Its base address, default and configured
 * headers and retry policy come from the supplied configuration. An X-Garvovex-XrfKey header is
 * also added. The primary handler uses mutual TLS, built from the client and root certificate
 * settings. The key is taken from configuration or generated at random, and it must be exactly 16
 * characters after trimming.
 */
using Microsoft.Extensions.DependencyInjection;
using Polly;
using Garvovex.ServiceUtils.Configuration;
using Garvovex.ServiceUtils.Http;
using Garvovex.ServiceUtils.Http.Extensions;
using Garvovex.ServiceUtils.Persistence.Configuration;
using Garvovex.ServiceUtils.Security.Certificates;
using GaltaRen.Sense;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;

namespace GaltaRen.Extensions
{
    public static partial class ServiceCollectionHttpClientExtensions
    {
        private const string GarvovexSenseXrfHeader = "X-Garvovex-XrfKey";
        private const int GarvovexSenseXrfValueLength = 16;

        public static IServiceCollection AddQrsHttpClient(this IServiceCollection services, IQrsConfiguration config)
        {
            if (services == null)
            {
                throw new ArgumentNullException(nameof(services));
            }

            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }

            // A configured value wins; otherwise 16 random characters are generated. A padded
            // configured value is trimmed first, so it must still leave exactly 16 characters or
            // the check below throws.
            var xrfKey = string.IsNullOrEmpty(config.XrefValue)
                ? XrfValue(GarvovexSenseXrfValueLength)
                : config.XrefValue;
            xrfKey = xrfKey.Trim();
            if (xrfKey.Length != GarvovexSenseXrfValueLength)
            {
                throw new ArgumentOutOfRangeException($"Xrfkey: {xrfKey} does not meet length requirements");
            }

            var defaultHeaders = new Dictionary<string, string>
            {
                {
                    GarvovexSenseXrfHeader, xrfKey
                }
            };

            services
                .AddHttpClient<IQrsRestClient, QrsRestClient>(client =>
                    {
                        client.SetBaseAddress(config.Url);
                        client.SetDefaultHeaders();
                        client.AddHeaders(config.Headers);
                        // The key header is added after the headers from configuration.
                        client.AddHeaders(defaultHeaders);
                    })
                .ConfigurePrimaryHttpMessageHandler(serviceProvider =>
                    new HttpClientHandler()
                        .ConfigureMutualTls(
                            GetCertificateProvider(serviceProvider, config.ClientCertificate),
                            CreateCertificateValidator(serviceProvider, config.RootCertificate)))
                .AddPolicyHandler(config.RetryPolicy.CreateRetryPolicy());
            
            return services;
        }

        private static ICertificateValidator CreateCertificateValidator(IServiceProvider serviceProvider, ICertificateConfiguration rootCertificateConfig)
        {
            var provider = GetCertificateProvider(serviceProvider, rootCertificateConfig);

            // Null when no provider is found for the root certificate settings, so no pinning
            // validator is created.
            return provider != null ? new PinnedCertificateValidator(provider) : null;
        }

        /// <summary>
        /// Fills l bytes from a cryptographic generator and maps each byte by remainder to one of
        /// 36 uppercase letters or digits. For example, byte 200 gives 200 % 36 = 20, which is the
        /// letter U.
        /// </summary>
        private static readonly Func<ushort, string> XrfValue = l =>
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            var bytes = new byte[l];
            using (var gen = RandomNumberGenerator.Create())
            {
                gen.GetBytes(bytes);
            }
            return new string(bytes.Select(b => chars[b % chars.Length]).ToArray());
        };

    }
}
