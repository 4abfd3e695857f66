using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Garvovex.ServiceUtils.Security.Exceptions;

namespace Garvovex.ServiceUtils.Security.Certificates;

/// <summary>
/// Loads a certificate from a file: PKCS#12 (PFX, with its password) or PEM. A PEM certificate takes
/// its private key from the same file or from the key file given by SetPrivateKey (encrypted with the
/// password when one is given). The certificate is read once and then kept.
/// </summary>
public class FileCertificateProvider : ICertificateProvider
{
    private readonly string _path;
    private readonly string _password;
    private string? _privateKeyPath;
    private X509Certificate2? _certificate;

    public FileCertificateProvider(string path, string password)
    {
        _path = path ?? throw new ArgumentNullException(nameof(path));
        _password = password;
    }

    public void SetPrivateKey(string privateKeyPath)
    {
        _privateKeyPath = privateKeyPath;
        _certificate = null;
    }

    public X509Certificate2 GetCertificate()
    {
        return _certificate ??= Load();
    }

    private X509Certificate2 Load()
    {
        if (!File.Exists(_path))
        {
            throw new CertificateDoesNotExistException($"Certificate file \"{_path}\" does not exist.");
        }
        if (_privateKeyPath != null && !File.Exists(_privateKeyPath))
        {
            throw new CertificateDoesNotExistException($"Private key file \"{_privateKeyPath}\" does not exist.");
        }

        try
        {
            string text = File.ReadAllText(_path);
            if (!text.Contains("-----BEGIN"))
            {
                return X509CertificateLoader.LoadPkcs12FromFile(_path, _password);
            }

            string keyText = _privateKeyPath != null ? File.ReadAllText(_privateKeyPath) : text;
            if (!keyText.Contains("PRIVATE KEY-----"))
            {
                return X509Certificate2.CreateFromPem(text);
            }

            using X509Certificate2 pemCertificate = string.IsNullOrEmpty(_password)
                ? X509Certificate2.CreateFromPem(text, keyText)
                : X509Certificate2.CreateFromEncryptedPem(text, keyText, _password);
            // A key read from PEM is ephemeral; going through PKCS#12 gives one that TLS can use everywhere.
            return X509CertificateLoader.LoadPkcs12(pemCertificate.Export(X509ContentType.Pkcs12), null);
        }
        catch (CryptographicException ex)
        {
            throw new CertificateEncryptionException($"Unable to read certificate \"{_path}\".", ex);
        }
    }
}
