namespace Garvovex.ServiceUtils.Configuration
{
    /// <summary>
    /// File paths to a certificate and its private key. Password is only needed when the
    /// certificate is secured.
    /// </summary>
    public interface ICertificateConfiguration
    {
        /// <summary>
        /// Gets or sets certificate path.
        /// </summary>
        /// <value>
        /// The X.509 certificate path.
        /// </value>
        string Path { get; set; }

        /// <summary>
        /// Gets or sets key path.
        /// </summary>
        /// <value>
        /// The X.509 certificate private key path.
        /// </value>
        string PrivateKeyPath { get; set; }

        /// <summary>
        /// Gets or sets certificate's password.
        /// </summary>
        /// <value>
        /// Certificate's password if the certificate is secured with.
        /// </value>
        string Password { get; set; }
    }
}
