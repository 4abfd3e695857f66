/*
 * Drives the setup API and the /v1/obrefen reverse proxy end to end through an in-memory host,
 * against the fixture's QRS, Obrefen and PostgreSQL servers. xUnit builds a new class instance per
 * test, so each test gets its own host from NewGaltaRen, and Dispose tears it down. Post and Get
 * send requests as CORP\admin over https and parse the JSON answer. Qrs and Settings then read
 * what the routes left behind in the QRS store and in appsettings.json. The last test sends the
 * same requests without the header, as other users, or over plain http.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using GaltaRen.Extensions;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Stubs.Qrs;

namespace GaltaRen.Tests;

/// <summary>
/// Each /v1/setup route and the Obrefen reverse proxy through the real Startup, against the QRS and
/// Obrefen stand-ins and the local PostgreSQL.
/// </summary>
public class SetupRouteTests : IClassFixture<StandIns>, IDisposable
{
    private readonly StandIns _standIns;
    /// <summary>
    /// Host for the current test only; one test builds a second host over the same content root to
    /// read the saved settings back.
    /// </summary>
    private readonly RoutesFactory _factory;
    /// <summary>
    /// Admin client used by Post and by most Get calls; other identities and schemes come from
    /// Client.
    /// </summary>
    private readonly HttpClient _admin;

    public SetupRouteTests(StandIns standIns)
    {
        _standIns = standIns;
        _factory = standIns.NewGaltaRen();
        _admin = Client(_factory, @"CORP\admin");
    }

    public void Dispose() => _factory.Dispose();

    /// <summary>
    /// The scheme of the base address becomes the scheme of every request the host sees, which lets
    /// the last test send plain http. A null user leaves out the x-garvovex-user header, so the
    /// request carries no identity at all.
    /// </summary>
    private static HttpClient Client(WebApplicationFactory<Startup> factory, string? user, string scheme = "https")
    {
        var client = factory.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri(scheme + "://localhost") });
        if (user != null)
        {
            client.DefaultRequestHeaders.Add("x-garvovex-user", user);
        }
        return client;
    }

    /// <summary>
    /// Throws on any non-success status, so a failed test or setup must still come back as 200 with
    /// result false and a resultMessage, as the wrong-password case shows.
    /// </summary>
    private async Task<JsonElement> Post(string route, object body)
    {
        var response = await _admin.PostAsJsonAsync("/v1/setup/" + route, body);
        response.EnsureSuccessStatusCode();
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    private async Task<JsonElement> Get(HttpClient client, string path) =>
        JsonDocument.Parse(await client.GetStringAsync(path)).RootElement;

    /// <summary>
    /// Reads the collection from the QRS server's own in-process store rather than over its HTTP
    /// API, so the tests see exactly what the routes wrote.
    /// </summary>
    private JsonArray Qrs(string collection) => _standIns.Qrs.Services.GetRequiredService<QrsStore>().List(collection);

    /// <summary>
    /// Rereads appsettings.json from this host's content root on every call, so it sees whatever a
    /// setup route has just written, and returns one top-level section.
    /// </summary>
    private JsonNode Settings(string section) => JsonNode.Parse(File.ReadAllText(Path.Combine(_factory.ContentRoot, "appsettings.json")))![section]!;

    /// <summary>
    /// Body shared by the obrefen_jwt routes. The cookie name and description derive from the
    /// prefix: Jwt("secure") gives cookie X-secure-Session and description Catalog secure, which
    /// also names the security rule checked later.
    /// </summary>
    private object Jwt(string prefix, string tag = "Obrefen") => new
    {
        user = "catalog", directory = "CATALOG", prefix, description = "Catalog " + prefix, timeout = 30, cookie = "X-" + prefix + "-Session", tag
    };

    [Fact]
    public async Task UiServesTheSetupPage()
    {
        var page = await _admin.GetAsync("/v1/setup/ui/setup.html");
        // A known file is served as text/html. An unknown file under the same path answers 404
        // rather than falling back to another page.
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        Assert.Equal("text/html", page.Content.Headers.ContentType?.MediaType);
        Assert.Equal(HttpStatusCode.NotFound, (await _admin.GetAsync("/v1/setup/ui/missing.html")).StatusCode);
    }

    [Fact]
    public async Task SetupReadsEachSection()
    {
        var qrs = await Get(_admin, "/v1/setup/setup?section=qrs");
        // The qrs section reports the URL the host was configured with.
        Assert.Equal(_standIns.QrsUrl, qrs.GetProperty("response").GetProperty("server").GetString());
        var pg = (await Get(_admin, "/v1/setup/setup?section=pg")).GetProperty("response");
        // The pg section hands back the password readable, x here.
        Assert.Equal(("127.0.0.1", "x"), (pg.GetProperty("server").GetString(), pg.GetProperty("password").GetString()));
        Assert.True((await Get(_admin, "/v1/setup/setup?section=obrefen")).GetProperty("result").GetBoolean());
        // An unknown section answers result false instead of an error status.
        Assert.False((await Get(_admin, "/v1/setup/setup?section=other")).GetProperty("result").GetBoolean());
    }

    [Fact]
    public async Task PgTestConnectsToPostgres()
    {
        Assert.True((await Post("pg_test", new { server = "127.0.0.1", port = int.Parse(_standIns.PgPort), user = "postgres", password = "x", database = "postgres" })).GetProperty("result").GetBoolean());
        // Port 1 has nothing listening, so the route must report false rather than fail the
        // request.
        Assert.False((await Post("pg_test", new { server = "127.0.0.1", port = 1, user = "postgres", password = "x", database = "postgres" })).GetProperty("result").GetBoolean());
    }

    [Fact]
    public async Task PgSetupWritesTheSectionWithTheEncryptedPassword()
    {
        Assert.True((await Post("pg_setup", new { server = "localhost", port = int.Parse(_standIns.PgPort), user = "postgres", password = "secret", database = "postgres" })).GetProperty("result").GetBoolean());
        var saved = Settings("Postgres");
        Assert.Equal(("localhost", int.Parse(_standIns.PgPort)), ((string)saved["Host"]!, (int)saved["Port"]!));
        // The stored Password is not the plain value. It only matches after Decrypt with the
        // LocalMachine scope.
        Assert.Equal("secret", ((string)saved["Password"]!).Decrypt(DataProtectionScope.LocalMachine));
    }

    [Fact]
    public async Task QrsTestAsksTheQrs()
    {
        Assert.True((await Post("qrs_test", new { server = _standIns.QrsUrl })).GetProperty("result").GetBoolean());
        // The Obrefen server is reachable but is not a QRS, so the test must fail; a reachable
        // host alone is not enough.
        Assert.False((await Post("qrs_test", new { server = _standIns.ObrefenUrl })).GetProperty("result").GetBoolean());
    }

    [Fact]
    public async Task QrsSetupSavesATestedUrl()
    {
        Assert.True((await Post("qrs_setup", new { server = _standIns.QrsUrl + "/" })).GetProperty("result").GetBoolean());
        // The trailing slash is kept as posted in the saved Url.
        Assert.Equal(_standIns.QrsUrl + "/", (string)Settings("QRS")["Url"]!);
    }

    [Fact]
    public async Task ObrefenTestLogsInWithPasswordOrFederationHeader()
    {
        Assert.True((await Post("obrefen_test", new { server = _standIns.ObrefenUrl, user = "catalog", password = "Catalog-Pass1" })).GetProperty("result").GetBoolean());
        var wrong = await Post("obrefen_test", new { server = _standIns.ObrefenUrl, user = "catalog", password = "wrong" });
        // A bad password still comes back as a successful response, with the server's login error
        // in resultMessage.
        Assert.Contains("Invalid username or password", wrong.GetProperty("resultMessage").GetString());
        // With authModeDisable and no password, the login goes through the federation header for
        // the user federated.
        Assert.True((await Post("obrefen_test", new { server = _standIns.ObrefenUrl, user = "federated", authModeDisable = true })).GetProperty("result").GetBoolean());
    }

    [Fact]
    public async Task ObrefenSetupStoresTheServerThatARestartReadsBack()
    {
        Assert.True((await Post("obrefen_setup", new { server = _standIns.ObrefenUrl, user = "catalog", password = "Catalog-Pass1" })).GetProperty("result").GetBoolean());
        // The second host reads appsettings.json from the same content root, so matching values
        // prove the save reached disk and the password comes back as given.
        using var restarted = _standIns.NewGaltaRen(_factory.ContentRoot);
        var read = (await Get(Client(restarted, @"CORP\admin"), "/v1/setup/setup?section=obrefen")).GetProperty("response");
        Assert.Equal((_standIns.ObrefenUrl, "catalog", "Catalog-Pass1"),
            (read.GetProperty("server").GetString(), read.GetProperty("user").GetString(), read.GetProperty("password").GetString()));
    }

    [Fact]
    public async Task ObrefenJwtCreatesATaggedVirtualProxyLinkedToTheProxyServices()
    {
        var created = await Post("obrefen_jwt", Jwt("jwt"));
        Assert.True(created.GetProperty("result").GetBoolean());
        // A compact JWT has three dot-separated parts: header, payload and signature.
        Assert.Equal(3, created.GetProperty("jwt").GetString()!.Split('.').Length);
        var proxy = Qrs("virtualProxies").Single(p => (string)p!["prefix"]! == "jwt")!;
        Assert.Equal(created.GetProperty("virtualProxyId").GetString(), (string)proxy["id"]!);
        // The proxy must trust the fixture's server certificate; both PEM texts are trimmed before
        // they are compared.
        Assert.Equal(_standIns.ServerCertificatePem.Trim(), ((string)proxy["jwtPublicKeyCertificate"]!).Trim());
        Assert.Equal("Obrefen", (string)proxy["tags"]![0]!["name"]!);
        // Every proxy service must now list the new virtual proxy by id.
        Assert.All(Qrs("proxyServices"), s => Assert.Contains(s!["settings"]!["virtualProxies"]!.AsArray(), v => (string)v!["id"]! == (string)proxy["id"]!));

        // Again with a new tag while the proxy and tag lists are cached: the same proxy gets the tag, which obrefen_jwt_secure then finds.
        Assert.True((await Post("obrefen_jwt", Jwt("jwt", "Finance"))).GetProperty("result").GetBoolean());
        // Single also proves that the second call reused the proxy with prefix jwt instead of
        // creating another.
        proxy = Qrs("virtualProxies").Single(p => (string)p!["prefix"]! == "jwt")!;
        // The new tag is appended after the existing one, and the order is kept.
        Assert.Equal(new[] { "Obrefen", "Finance" }, proxy["tags"]!.AsArray().Select(t => (string)t!["name"]!));
        Assert.True((await Post("obrefen_jwt_secure", Jwt("jwt", "Finance"))).GetProperty("result").GetBoolean());
    }

    [Fact]
    public async Task ObrefenJwtSecureGivesTheUserRoleTagAndRule()
    {
        Assert.True((await Post("obrefen_jwt_secure", Jwt("secure", "Production"))).GetProperty("result").GetBoolean());
        var user = Qrs("users").Single(u => (string)u!["userId"]! == "catalog")!;
        // The catalog user gains the AuditAdmin role and the posted tag.
        Assert.Contains("AuditAdmin", user["roles"]!.AsArray().Select(r => (string)r!));
        Assert.Contains("Production", user["tags"]!.AsArray().Select(t => (string)t!["name"]!));
        // The rule name is the description plus " Security Rule": Catalog secure becomes Catalog
        // secure Security Rule.
        var rule = Qrs("systemRules").Single(r => (string)r!["name"]! == "Catalog secure Security Rule")!;
        Assert.Equal("Production", (string)rule["tags"]![0]!["name"]!);
    }

    [Fact]
    public async Task ObrefenJwtValidatePassesTheHubOnlyWithTheIssuedJwt()
    {
        var jwt = (await Post("obrefen_jwt", Jwt("validate"))).GetProperty("jwt").GetString();
        var valid = await Post("obrefen_jwt_validate", new { prefix = "validate", port = _standIns.HubPort.ToString(), jwt });
        // The resultMessage is passed as the failure text, so a failed validation shows its
        // reason.
        Assert.True(valid.GetProperty("result").GetBoolean(), valid.GetProperty("resultMessage").GetString());
        // Replacing the last four characters alters only the signature, so the hub must reject the
        // token as Unauthorized while the untouched one passes.
        var forged = await Post("obrefen_jwt_validate", new { prefix = "validate", port = _standIns.HubPort.ToString(), jwt = jwt![..^4] + "AAAA" });
        Assert.Contains("Unauthorized", forged.GetProperty("resultMessage").GetString());
    }

    [Fact]
    public async Task ReverseProxyForwardsAsTheUserAndLogsInAgainAfterTheSessionExpired()
    {
        Assert.True((await Post("obrefen_setup", new { server = _standIns.ObrefenUrl, user = "catalog", password = "Catalog-Pass1" })).GetProperty("result").GetBoolean());
        // The second pass waits 2.5 seconds, which the test relies on to outlast the proxy's login
        // session, so the proxy must log in again and still answer.
        foreach (var wait in new[] { 0, 2500 })
        {
            await Task.Delay(wait);
            var page = await Get(_admin, "/v1/obrefen/catalog/items?q=sales");
            // The path after /v1/obrefen/ is forwarded unchanged, and the Obrefen server sees the
            // saved catalog user, not the caller.
            Assert.Equal(("catalog/items", "catalog"), (page.GetProperty("path").GetString(), page.GetProperty("user").GetString()));
            var query = page.GetProperty("query");
            // The original q parameter is kept, and the proxy adds the caller's name plus fixed
            // install and connection parameters.
            Assert.Equal(("sales", "9d3e5a10-7b2c-4e8f-a1d0-3c5b7e9f0001", @"CORP\admin", "4a1b2c3d-0000-4000-8000-000000000001,4a1b2c3d-0000-4000-8000-000000000002"),
                (query.GetProperty("q").GetString(), query.GetProperty("qsInstallId").GetString(), query.GetProperty("qsUserName").GetString(), query.GetProperty("connectionGUIDs").GetString()));
        }
    }

    [Fact]
    public async Task RefusesWithoutHeaderRootAdminActiveUserOrHttps()
    {
        var body = new { server = _standIns.QrsUrl };
        // Each identity is refused with 403: no header at all, and users the host must not accept
        // as active root admins.
        foreach (var user in new[] { null, @"CORP\analyst", @"CORP\former", @"CORP\banned", @"CORP\unknown" })
        {
            Assert.Equal(HttpStatusCode.Forbidden, (await Client(_factory, user).PostAsJsonAsync("/v1/setup/qrs_test", body)).StatusCode);
        }
        // The reverse proxy is guarded by the same check.
        Assert.Equal(HttpStatusCode.Forbidden, (await Client(_factory, null).GetAsync("/v1/obrefen/catalog/items")).StatusCode);
        // Even the admin is refused over plain http, both on the API and on the static UI.
        var plain = Client(_factory, @"CORP\admin", "http");
        Assert.Equal(HttpStatusCode.Forbidden, (await plain.GetAsync("/v1/setup/setup?section=qrs")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await plain.GetAsync("/v1/setup/ui/setup.html")).StatusCode);
    }
}
