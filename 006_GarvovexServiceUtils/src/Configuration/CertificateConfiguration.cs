/*
 * Holds the path to a certificate file, an optional separate private key file and a password. The
 * extension methods require Path and wait for these files to exist before loading them.
 */
using System.Security.Cryptography.X509Certificates;

namespace Garvovex.ServiceUtils.Configuration;

public interface ICertificateConfiguration
{
    public string Path { get; set; }

    public string PrivateKeyPath { get; set; }

    public string Password { get; set; }
}

public class CertificateConfiguration : ICertificateConfiguration
{
    public CertificateConfiguration()
    {
    }

    public string Path { get; set; }

    public string PrivateKeyPath { get; set; }

    public string Password { get; set; }
}
