/*
 * Starts the QRS and Obrefen stub servers in this process on ports the OS picks, makes a throwaway
 * CA that signs the QRS hub's HTTPS certificate, and writes that certificate, a separate
 * self-signed GaltaRen certificate and their keys into one temp folder. InitializeAsync must run
 * before NewGaltaRen, because the settings it hands out copy the URLs and paths filled in there.
 * Each RoutesFactory gets its own content-root folder under the same temp folder. DisposeAsync
 * stops both stubs, takes the CA back out of the current user's Root store and deletes the folder
 * with everything in it.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using GaltaRen.Extensions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;

namespace GaltaRen.Tests;

/// <summary>
/// The QRS and Obrefen stand-ins (stubs/) in this process on free ports of 127.0.0.1, the QRS hub on HTTPS
/// with a certificate from a CA made here (trusted through the user's Root store while the tests run),
/// GaltaRen's own certificate and key (Server:Tls, which signs the JWT), and the settings of a GaltaRen
/// host against them and the local PostgreSQL (TEST_PG_PORT).
/// </summary>
public sealed class StandIns : IAsyncLifetime
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("galtaren-routes").FullName;
    public WebApplication Qrs { get; private set; } = null!;
    public string QrsUrl { get; private set; } = "";
    public int HubPort { get; private set; }
    public string ObrefenUrl { get; private set; } = "";
    /// <summary>
    /// Falls back to 5432 when TEST_PG_PORT is unset.
    /// </summary>
    public string PgPort { get; } = Environment.GetEnvironmentVariable("TEST_PG_PORT") ?? "5432";
    public string ServerCertificatePem { get; private set; } = "";

    private WebApplication _obrefen = null!;
    /// <summary>
    /// Holds a copy of the CA made from its raw bytes, so it carries no private key; this same
    /// instance is added to the Root store and later removed from it.
    /// </summary>
    private X509Certificate2 _ca = null!;

    public async Task InitializeAsync()
    {
        var now = DateTimeOffset.UtcNow;
        using var caKey = RSA.Create(2048);
        var caRequest = new CertificateRequest($"CN=GaltaRen tests CA {Guid.NewGuid():N}", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        // The validity starts a day back so the CA is already valid when used; the hub
        // certificate's window (one hour back to one day ahead) must lie inside it, or Create with
        // an issuer throws.
        using var ca = caRequest.CreateSelfSigned(now.AddDays(-1), now.AddDays(2));
        _ca = X509CertificateLoader.LoadCertificate(ca.RawData);

        using var hubKey = RSA.Create(2048);
        var hubRequest = new CertificateRequest("CN=localhost", hubKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        hubRequest.CertificateExtensions.Add(names.Build());
        hubRequest.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var hub = hubRequest.Create(ca, now.AddHours(-1), now.AddDays(1), RandomNumberGenerator.GetBytes(8));
        File.WriteAllText(Path.Combine(Dir, "hub.pem"), hub.ExportCertificatePem());
        File.WriteAllText(Path.Combine(Dir, "hub.key"), hubKey.ExportPkcs8PrivateKeyPem());

        using var serverKey = RSA.Create(2048);
        using var server = new CertificateRequest("CN=localhost", serverKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(now.AddDays(-1), now.AddDays(1));
        ServerCertificatePem = server.ExportCertificatePem();
        File.WriteAllText(Path.Combine(Dir, "galtaren.pem"), ServerCertificatePem);
        // The hub key is written as PKCS#8 PEM and the GaltaRen key as PKCS#1 RSA PEM; the
        // GaltaRen certificate is self-signed, not issued by the test CA.
        File.WriteAllText(Path.Combine(Dir, "galtaren.key"), serverKey.ExportRSAPrivateKeyPem());

        // Port 0 lets the OS pick free ports, so the real URLs are known only after StartAsync;
        // they are read from Urls afterwards, expecting exactly one http and one https address.
        Qrs = Stubs.Qrs.Program.Build(["--Qrs:Port=0", "--Qrs:HubPort=0",
            $"--Qrs:HubCertificate={Path.Combine(Dir, "hub.pem")}", $"--Qrs:HubKey={Path.Combine(Dir, "hub.key")}"]);
        await Qrs.StartAsync();
        QrsUrl = Qrs.Urls.Single(u => u.StartsWith("http:")) + "/qrs";
        HubPort = new Uri(Qrs.Urls.Single(u => u.StartsWith("https:"))).Port;
        _obrefen = Stubs.Obrefen.Program.Build(["--Obrefen:Port=0", "--Obrefen:SessionTimeoutSeconds=2"]);
        await _obrefen.StartAsync();
        ObrefenUrl = _obrefen.Urls.Single() + "/qdc";
        using (var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            root.Open(OpenFlags.ReadWrite);
            root.Add(_ca);
        }
    }

    /// <summary>A GaltaRen host with its own appsettings.json (a copy, which pg_setup and qrs_setup rewrite) in a new folder.</summary>
    public RoutesFactory NewGaltaRen(string? contentRoot = null)
    {
        // With no folder given, a new GUID-named one is made; a folder that already has
        // appsettings.json keeps it, so a second host can reuse what an earlier one rewrote.
        contentRoot ??= Directory.CreateDirectory(Path.Combine(Dir, Guid.NewGuid().ToString("N"))).FullName;
        if (!File.Exists(Path.Combine(contentRoot, "appsettings.json")))
        {
            File.Copy(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), Path.Combine(contentRoot, "appsettings.json"));
        }
        var factory = new RoutesFactory(contentRoot);
        factory.Settings["QRS:Url"] = QrsUrl;
        factory.Settings["Server:Tls:ServerCertificate:Path"] = Path.Combine(Dir, "galtaren.pem");
        factory.Settings["Server:Tls:ServerCertificate:PrivateKeyPath"] = Path.Combine(Dir, "galtaren.key");
        factory.Settings["Postgres:Host"] = "127.0.0.1";
        factory.Settings["Postgres:Port"] = PgPort;
        factory.Settings["Postgres:Database"] = "postgres";
        factory.Settings["Postgres:Username"] = "postgres";
        factory.Settings["Postgres:Password"] = "x".Encrypt(DataProtectionScope.LocalMachine);
        return factory;
    }

    public async Task DisposeAsync()
    {
        await Qrs.StopAsync();
        await _obrefen.StopAsync();
        using (var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            root.Open(OpenFlags.ReadWrite);
            root.Remove(_ca);
        }
        Directory.Delete(Dir, true);
    }
}

/// <summary>The real Startup as GaltaRenFactory hosts it, with the content root (appsettings.json) in the given folder.</summary>
public class RoutesFactory(string contentRoot) : GaltaRenFactory
{
    public string ContentRoot { get; } = contentRoot;

    /// <summary>
    /// ConfigureWebHost runs after CreateWebHostBuilder, so this content root replaces
    /// AppContext.BaseDirectory and appsettings.json is read from the given folder.
    /// </summary>
    protected override void ConfigureWebHost(IWebHostBuilder builder) => builder.UseContentRoot(ContentRoot);
}
