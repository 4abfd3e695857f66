/*
 * Tests for the security helpers: JWTs signed with a PEM private key and read back with a
 * certificate, the symmetric CipherFactory and its initialization vectors, a validator pinned to
 * one certificate, and a PEM certificate paired with its key file through configuration. Issue
 * makes throwaway RSA certificates, self-signed when no issuer is given. Files are written to
 * TEST_WORK or the temp folder under unique names.
 */
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Garvovex.ServiceUtils.Security.Certificates;
using Garvovex.ServiceUtils.Security.Cryptography;
using Garvovex.ServiceUtils.Configuration;
using Garvovex.ServiceUtils.Security.Jwt;
using Garvovex.ServiceUtils.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Garvovex.ServiceUtils.Tests;

public class SecurityTests
{
    static SecurityTests() => LoggingProvider.LoggerFactory ??= NullLoggerFactory.Instance;

    private static string Work => Environment.GetEnvironmentVariable("TEST_WORK") ?? Path.GetTempPath();

    /// <summary>
    /// Only self-signed certificates get the CA flag, in a critical extension. Validity starts a
    /// day back so the certificate is valid at once, and an issued certificate ends at 20 days,
    /// inside its 30-day issuer. The serial is 8 random bytes.
    /// </summary>
    private static X509Certificate2 Issue(string subject, X509Certificate2 issuer, RSA key)
    {
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(issuer == null, false, 0, true));
        DateTimeOffset from = DateTimeOffset.UtcNow.AddDays(-1), to = DateTimeOffset.UtcNow.AddDays(issuer == null ? 30 : 20);
        return issuer == null
            ? request.CreateSelfSigned(from, to)
            : request.Create(issuer, from, to, RandomNumberGenerator.GetBytes(8));
    }

    [Fact]
    public void JwtIssuedWithPemKeyIsTranslatedWithCertificate()
    {
        using RSA key = RSA.Create(2048);
        using X509Certificate2 certificate = Issue("CN=jwt", null, key);
        var provider = new JwtTokenProvider("issuer", "audience", new Dictionary<string, object> { ["user"] = "bob" },
            "RS256", key.ExportRSAPrivateKeyPem(), 60);

        string token = provider.GetToken();

        // The translator checks the signature with the certificate's public key; aud carries the
        // audience given to the provider.
        IDictionary<string, object> payload = new JwtTokenTranslator("RS256", certificate.ExportCertificatePem()).GetPayload(token);
        Assert.Equal("bob", payload["user"].ToString());
        Assert.Equal("audience", payload["aud"].ToString());
        using RSA other = RSA.Create(2048);
        // The same token checked against an unrelated public key fails with
        // Jose.IntegrityException.
        Assert.Throws<Jose.IntegrityException>(() => new JwtTokenTranslator("RS256", other.ExportSubjectPublicKeyInfoPem()).GetPayload(token));
    }

    [Fact]
    public void CipherFactoryRoundTrips()
    {
        byte[] key = RandomNumberGenerator.GetBytes(32), plain = "some secret text"u8.ToArray();
        var encryptor = new CipherFactory(new CipherAlgorithmInfo(), key);
        byte[] encrypted = encryptor.CreateCipher(true).DoFinal(plain);

        // The decryptor needs the encryptor's vector, read after the CreateCipher call that
        // produced the ciphertext.
        var decryptor = new CipherFactory(new CipherAlgorithmInfo(), key) { InitializationVector = encryptor.InitializationVector };

        Assert.NotEqual(plain, encrypted);
        Assert.Equal(plain, decryptor.CreateCipher(false).DoFinal(encrypted));
        var first = encryptor.CreateCipher(true);
        byte[] firstIv = encryptor.InitializationVector;
        // Each encrypting CreateCipher call returns a new cipher and sets a new vector, so the
        // vector has to be read again after every such call.
        Assert.NotSame(first, encryptor.CreateCipher(true));
        Assert.NotEqual(firstIv, encryptor.InitializationVector);
        // 100 is refused as an AES key size.
        Assert.Throws<ArgumentException>(() => new CipherAlgorithmInfo(CipherName.AES, 100));
    }

    [Fact]
    public void PinnedValidatorAcceptsOwnChainAndRefusesOthers()
    {
        using RSA rootKey = RSA.Create(2048), leafKey = RSA.Create(2048), otherKey = RSA.Create(2048);
        using X509Certificate2 root = Issue("CN=root", null, rootKey), other = Issue("CN=other", null, otherKey);
        using X509Certificate2 leaf = Issue("CN=localhost", root, leafKey);
        string rootPath = Path.Combine(Work, $"root-{Guid.NewGuid():N}.pem");
        File.WriteAllText(rootPath, root.ExportCertificatePem());
        // The pinned certificate is the root read back from the PEM file.
        var validator = new PinnedCertificateValidator(new FileCertificateProvider(rootPath, null));
        // Revocation checking is off because these certificates name no revocation source.
        X509Chain NewChain() => new() { ChainPolicy = { RevocationMode = X509RevocationMode.NoCheck } };

        // A leaf issued by the pinned root is accepted even though the platform reported chain
        // errors.
        Assert.True(validator.Validate(leaf, NewChain(), SslPolicyErrors.RemoteCertificateChainErrors));
        // A name mismatch is refused even when the chain is right.
        Assert.False(validator.Validate(leaf, NewChain(), SslPolicyErrors.RemoteCertificateNameMismatch));
        X509Chain chainToRoot = NewChain();
        chainToRoot.ChainPolicy.ExtraStore.Add(root);
        // The chain can reach the real root, but this validator pins an unrelated certificate, so
        // the leaf is refused.
        Assert.False(new PinnedCertificateValidator(() => other).Validate(leaf, chainToRoot, SslPolicyErrors.RemoteCertificateChainErrors));

    }

    [Fact]
    public void ConfiguredPemCertificateGetsItsKeyFile()
    {
        using RSA key = RSA.Create(2048);
        using X509Certificate2 certificate = Issue("CN=server", null, key);
        string certPath = Path.Combine(Work, $"server-{Guid.NewGuid():N}.pem"), keyPath = certPath + ".key";
        File.WriteAllText(certPath, certificate.ExportCertificatePem());
        File.WriteAllText(keyPath, key.ExportPkcs8PrivateKeyPem());

        // CreateProvider loads the PEM certificate together with the PKCS#8 key from
        // PrivateKeyPath; HasPrivateKey shows they were paired.
        ICertificateProvider provider = new CertificateConfiguration { Path = certPath, PrivateKeyPath = keyPath }.CreateProvider();

        Assert.True(provider.GetCertificate().HasPrivateKey);
    }
}
