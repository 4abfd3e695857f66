/*
 * Registers a typed HttpClient for IQrsRestClient. Its requests carry the configured base URL, the
 * default and configured headers, and an XRF key header. Each request goes through a mutual-TLS
 * HttpClientHandler and then through the retry policy built from the configuration. The XRF key is
 * chosen once at registration, so every client built from this registration sends the same value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using Polly;
using Garvovex.ServiceUtils.Configuration;
using Garvovex.ServiceUtils.Http.Extensions;
using Garvovex.ServiceUtils.Security.Certificates;
using GaltaRen.Sense;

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

            // Garvovex Sense requires XRF-key to be present in query param and header.
            var xref = (string.IsNullOrEmpty(config.XrefValue) ? XrfValue(GarvovexSenseXrfValueLength) : config.XrefValue).Trim();
            // The key, configured or generated, is trimmed and must then be exactly 16 characters
            // long: a configured 17-character value with one leading space passes, while a
            // 15-character value throws.
            if (xref.Length != GarvovexSenseXrfValueLength)
            {
                throw new ArgumentOutOfRangeException($"Xrfkey: {xref} does not meet length requirements");
            }

            var defaultHeaders = new Dictionary<string, string> { { GarvovexSenseXrfHeader, xref } };

            services.AddHttpClient<IQrsRestClient, QrsRestClient>(client =>
            {
                client.SetBaseAddress(config.Url);
                client.SetDefaultHeaders();
                client.AddHeaders(config.Headers);
                client.AddHeaders(defaultHeaders);
            }).ConfigurePrimaryHttpMessageHandler(serviceProvider =>
            {
                var certificateProvider = GetCertificateProvider(serviceProvider, config.ClientCertificate);
                // When no provider is found for the root certificate configuration, the validator
                // is null, and that null is passed on to ConfigureMutualTls.
                var certificateValidator = CreateCertificateValidator(serviceProvider, config.RootCertificate);
                var clientHandler = new HttpClientHandler();
                return clientHandler.ConfigureMutualTls(certificateProvider, certificateValidator);
            }).AddPolicyHandler(config.RetryPolicy.CreateRetryPolicy());

            return services;
        }
        private static ICertificateValidator CreateCertificateValidator(IServiceProvider serviceProvider, ICertificateConfiguration rootCertificateConfig)
        {
            var certificateProvider = GetCertificateProvider(serviceProvider, rootCertificateConfig);
            if (certificateProvider == null)
            {
                return null;
            }
            return new PinnedCertificateValidator(certificateProvider);
        }
        /// <summary>
        /// Builds a string of l characters, each drawn with RandomNumberGenerator.GetInt32 from A-Z
        /// and 0-9; Repeat only supplies one copy of the alphabet per position.
        /// </summary>
        private static readonly Func<ushort, string> XrfValue = l =>
        {
            const string validChar = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            return new string(Enumerable.Repeat(validChar, l)
                 .Select(s => s[RandomNumberGenerator.GetInt32(s.Length)]).ToArray());
        };
    }
}
