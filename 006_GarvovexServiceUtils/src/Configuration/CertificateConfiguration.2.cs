/*
 * Settable certificate path, private key path and password, which
 * ConfigurationExtensions.CreateProvider turns into a certificate provider.
 */
namespace Garvovex.ServiceUtils.Configuration
{
	public class CertificateConfiguration : ICertificateConfiguration
	{
		public string Path { get; set; }
		public string PrivateKeyPath { get; set; }
		public string Password { get; set; }
	}
}
