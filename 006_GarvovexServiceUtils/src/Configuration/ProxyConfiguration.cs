/*
 * Bindable proxy settings: server, port and credentials, with the password given plain or
 * encrypted.
 */
namespace Garvovex.ServiceUtils.Configuration
{
    public class ProxyConfiguration
    {
        public string Server { get; set; }

        public int Port { get; set; }

        public string UserId { get; set; }

        public string Password { get; set; }

        public string EncryptedPassword { get; set; }
    }
}
