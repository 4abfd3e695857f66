/*
 * Server settings: the listening port number and the TLS security configuration.
 */
namespace Garvovex.ServiceUtils.Configuration
{
    public interface IServerConfiguration
    {
        int Port { get; set; }
        SecurityConfiguration Tls { get; set; }
    }
}
