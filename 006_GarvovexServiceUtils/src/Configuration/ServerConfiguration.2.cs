/*
 * The listening port and the optional Tls settings that ConfigureServerSecurity reads to set up
 * the Kestrel endpoint.
 */
using JetBrains.Annotations;
using Microsoft.AspNetCore.Builder;

namespace Garvovex.ServiceUtils.Configuration
{
    public class ServerConfiguration : IServerConfiguration
    {
        public int Port { get; set; }
        public SecurityConfiguration Tls { get; set; }
    }
}
