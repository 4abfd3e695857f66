/*
 * TLS switch with server and root certificates. A non-null RootCertificate makes the server
 * require client certificates.
 */
namespace Garvovex.ServiceUtils.Configuration
{
    public class SecurityConfiguration
    {
        public bool Enable { get; set; }
        public CertificateConfiguration ServerCertificate { get; set; }
        public CertificateConfiguration RootCertificate { get; set; }
    }
}
