/*
 * Paths to a certificate and its private key, plus a password string.
 */
namespace Garvovex.ServiceUtils.Configuration
{
    public interface ICertificateConfiguration
    {
        string Path { get; set; }
        string PrivateKeyPath { get; set; }
        string Password { get; set; }
    }
}
