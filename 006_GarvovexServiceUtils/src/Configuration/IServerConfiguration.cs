namespace Garvovex.ServiceUtils.Configuration
{
    /// <summary>
    /// This class describes http server configuration.
    /// </summary>
    public interface IServerConfiguration
    {
        /// <summary>
        /// Network port.
        /// </summary>
        int Port { get; set; }

        /// <summary>
        /// Gets or sets TLS (Transport Layer Security) configuration.
        /// To enable MTLS, the Enable property must be set to true.
        /// </summary>
        SecurityConfiguration Tls { get; set; }
    }

}
