namespace Garvovex.ServiceUtils.Configuration
{
    /// <summary>
    /// Configuration options for establishing secure 
    /// SSL server to server network communication
    /// </summary>
    public class SecurityConfiguration
    {
        /// <summary>
        /// Gets or sets a value indicating whether to
        /// enable MTLS communication. If set to true,
        /// the communication security relies on
        /// mutual authentication and encryption.
        /// </summary>
        public bool Enable { get; set; }

        /// <summary>
        /// Gets or sets an instance of CertificateConfiguration class,
        /// that describes the server certificate.
        /// </summary>
        public CertificateConfiguration ServerCertificate { get; set; }

        /// <summary>
        /// Gets or sets an instance of CertificateConfiguration class,
        /// that describes the root certificate.
        /// </summary>
        public CertificateConfiguration RootCertificate { get; set; }
    }
}
