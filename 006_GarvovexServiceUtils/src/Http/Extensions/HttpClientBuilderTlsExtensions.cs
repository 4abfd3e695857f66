/*
 * Sets up an HttpClientHandler for TLS. ConfigureTls pins TLS 1.2 and turns on gzip and deflate
 * decompression, which matches the gzip Accept-Encoding default header. ConfigureMutualTls adds an
 * optional client certificate and an optional server certificate check, then applies the same TLS
 * settings. UseTls and UseMutualTls register these methods as handler configurators on the
 * builder.
 */
using Garvovex.ServiceUtils.Security.Certificates;
using System.Net.Http;
using System.Net.Security;
using System.Security.Authentication;

namespace Garvovex.ServiceUtils.Http.Extensions;

public static class HttpClientBuilderTlsExtensions
{
	public static HttpClientBuilder UseTls(this HttpClientBuilder builder)
	{
		builder.AddHandlerConfigurator(ConfigureTls);
		return builder;
	}

	public static HttpClientBuilder UseMutualTls(
		this HttpClientBuilder builder,
		ICertificateProvider? certificateProvider,
		ICertificateValidator? serverCertificateValidator)
	{
		builder.AddHandlerConfigurator(handler => ConfigureMutualTls(
			handler, certificateProvider, serverCertificateValidator));
		
		return builder;
	}
	
	public static HttpClientHandler ConfigureMutualTls(
		this HttpClientHandler handler,
		ICertificateProvider? certificateProvider,
		ICertificateValidator? serverCertificateValidator)
	{
		// Without a provider, no client certificate is added. Manual makes the handler use the
		// ClientCertificates collection.
		if (certificateProvider != null)
		{
			handler.ClientCertificateOptions = ClientCertificateOption.Manual;
			handler.ClientCertificates.Add(certificateProvider.GetCertificate());
		}

		if (serverCertificateValidator != null)
		{
			// Replaces the default server certificate check. The chain is wrapped before it is
			// passed to the validator.
			handler.ServerCertificateCustomValidationCallback =
				(message, cert, chain, errors) =>
					serverCertificateValidator.Validate(message, cert, new X509ChainWrapper(chain), errors);
		}

		return handler.ConfigureTls();
	}
	
	public static HttpClientHandler ConfigureTls(
		this HttpClientHandler handler)
	{
		handler.SslProtocols = SslProtocols.Tls12;
		handler.AutomaticDecompression = System.Net.DecompressionMethods.GZip |
		                                 System.Net.DecompressionMethods.Deflate;
		return handler;
	}
}
