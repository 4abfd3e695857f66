/*
 * TLS setup for the innermost HttpClientHandler, either as builder steps that run during Build or
 * as direct calls on a handler. Mutual TLS adds an optional client certificate and an optional
 * custom server certificate check, then applies the same base settings as plain TLS.
 */
using System.Net;
using System.Net.Http;
using Garvovex.ServiceUtils.Security.Certificates;

namespace Garvovex.ServiceUtils.Http.Extensions
{
    public static class HttpClientBuilderTlsExtensions
    {
        /// <summary>
        /// This only registers the step. It takes effect when Build creates the HttpClientHandler.
        /// </summary>
        public static HttpClientBuilder UseTls(this HttpClientBuilder builder)
        {
            builder.AddHandlerConfigurator(ConfigureTls);
            return builder;
        }

        public static HttpClientBuilder UseMutualTls(this HttpClientBuilder builder, ICertificateProvider certificateProvider, ICertificateValidator serverCertificateValidator)
        {
            // The provider and validator are captured now but used only when Build runs. Each
            // Build call asks the provider for the certificate again.
            builder.AddHandlerConfigurator(handler => ConfigureMutualTls(handler, certificateProvider, serverCertificateValidator));
            return builder;
        }

        public static HttpClientHandler ConfigureMutualTls(this HttpClientHandler handler, ICertificateProvider certificateProvider, ICertificateValidator serverCertificateValidator)
        {
            // With no provider, no client certificate is attached and the handler keeps its
            // default certificate option.
            if (certificateProvider != null)
            {
                handler.ClientCertificateOptions = ClientCertificateOption.Manual;
                // The provider is asked once, with an empty string argument, and that single
                // certificate is used for every request.
                handler.ClientCertificates.Add(certificateProvider.GetCertificate(string.Empty));
            }

            if (serverCertificateValidator != null)
            {
                // The validator's return value decides whether the server certificate is accepted.
                // The raw chain is wrapped in X509ChainWrapper before it is passed on.
                handler.ServerCertificateCustomValidationCallback =
                    (message, cert, chain, errors) => serverCertificateValidator.Validate(message, cert, new X509ChainWrapper(chain), errors);
            }

            // Mutual TLS ends with the plain TLS settings, so both paths share the same protocol
            // and decompression choices.
            return ConfigureTls(handler);
        }

        public static HttpClientHandler ConfigureTls(this HttpClientHandler handler)
        {
            // Only TLS 1.2 is allowed, so a server that offers only other versions fails the
            // handshake.
            handler.SslProtocols = System.Security.Authentication.SslProtocols.Tls12;
            handler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            return handler;
        }
    }
}
