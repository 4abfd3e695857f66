using System;
using Microsoft.Extensions.DependencyInjection;
using Garvovex.ServiceUtils.Configuration;
using Garvovex.ServiceUtils.Security.Certificates;
using Garvovex.ServiceUtils.Services;

namespace GaltaRen.Extensions
{
    public static partial class ServiceCollectionHttpClientExtensions
    {
        /// <summary>
        /// Null when no certificate is configured; else the provider of the configured file, shared
        /// through the registered CertificatesProviderService (one provider per file).
        /// </summary>
        private static ICertificateProvider GetCertificateProvider(IServiceProvider serviceProvider, ICertificateConfiguration certificateConfig)
        {
            if (certificateConfig == null || string.IsNullOrWhiteSpace(certificateConfig.Path))
            {
                return null;
            }

            var certificates = serviceProvider.GetService<CertificatesProviderService>();
            return certificates != null
                ? certificates.GetOrCreate(certificateConfig.Path, certificateConfig.CreateProvider)
                : certificateConfig.CreateProvider();
        }
    }
}
