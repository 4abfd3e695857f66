// Stand-in for the platform's repository REST service (QRS) and for the hub behind its virtual proxies,
// as 004_GaltaRen calls them. Not the real product: it serves only those calls. Under /qrs/ (HTTP) it
// keeps users, server nodes, data connections, tags, virtual proxies, proxy services and system rules in
// memory (seeded from qrs-seed.json), filters users by the `filter` query and stores what is POSTed or
// PUT; every call needs a 16-character xrfkey query equal to the X-Garvovex-XrfKey header and an active
// X-Garvovex-User. On HTTPS it serves GET /{prefix}/hub, which accepts a Bearer JWT only when it is signed
// by the key of the certificate the virtual proxy was created with and the proxy is linked to a proxy service.
// Settings (command line): --Qrs:Port (4242), --Qrs:HubPort (4243), --Qrs:HubCertificate / --Qrs:HubKey
// (PEM files; no hub without them), --Qrs:Seed (data file).
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

namespace Stubs.Qrs;

public static class Program
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.Configuration.Sources.Clear();
        builder.Configuration.AddCommandLine(args);
        var cfg = builder.Configuration;
        var store = new QrsStore(File.ReadAllText(cfg["Qrs:Seed"] ?? Path.Combine(AppContext.BaseDirectory, "qrs-seed.json")));
        builder.WebHost.ConfigureKestrel(k =>
        {
            // The repository service on this port is served over HTTPS and authenticates callers
            // by client certificate. This stub listens on plain HTTP on loopback and checks no
            // certificate, only the xrfkey and the X-Garvovex-User header in the middleware below.
            k.Listen(IPAddress.Loopback, int.Parse(cfg["Qrs:Port"] ?? "4242"));
            if (!string.IsNullOrEmpty(cfg["Qrs:HubCertificate"]))
            {
                var cert = X509Certificate2.CreateFromPemFile(cfg["Qrs:HubCertificate"], cfg["Qrs:HubKey"]);
                k.Listen(IPAddress.Loopback, int.Parse(cfg["Qrs:HubPort"] ?? "4243"), l => l.UseHttps(cert));
            }
        });
        builder.Services.AddSingleton(store);
        var app = builder.Build();

        app.Use(async (ctx, next) =>
        {
            if (ctx.Request.Path.StartsWithSegments("/qrs"))
            {
                string key = ctx.Request.Query["xrfkey"], header = ctx.Request.Headers["X-Garvovex-XrfKey"];
                if (key == null || key.Length != 16 || key != header)
                {
                    ctx.Response.StatusCode = 403;
                    await ctx.Response.WriteAsync("XrfKey parameter and header are missing, differ or are not 16 characters long");
                    return;
                }
                var user = store.FindUser(ctx.Request.Headers["X-Garvovex-User"]);
                if (user == null || (bool?)user["inactive"] == true || (bool?)user["blacklisted"] == true)
                {
                    ctx.Response.StatusCode = 403;
                    await ctx.Response.WriteAsync("Unknown, inactive or blacklisted user in X-Garvovex-User");
                    return;
                }
            }
            await next();
        });

        var qrs = app.MapGroup("/qrs");
        // The repository's about answer carries more fields, such as buildDate and nodeType. This
        // one gives only schemaPath and buildVersion, which is read from this stub's own assembly
        // and is null when the assembly has no informational version attribute.
        qrs.MapGet("/about", () => Json(new JsonObject
        {
            ["buildVersion"] = typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion,
            ["schemaPath"] = "About"
        }));
        qrs.MapGet("/user/full", (string filter) =>
        {
            try { return Json(store.FilterUsers(filter)); }
            catch (FormatException e) { return Results.BadRequest(e.Message); }
        });
        qrs.MapPut("/user/{id:guid}", (Guid id, JsonObject body) => Save(() => store.Replace("users", id, body, ("tags", "tags"))));
        qrs.MapGet("/servernodeconfiguration/full", () => Json(store.List("serverNodes")));
        qrs.MapGet("/dataconnection", () => Json(store.List("dataConnections")));
        qrs.MapGet("/tag/full", () => Json(store.List("tags")));
        qrs.MapPost("/tag", (JsonObject body) => Save(() => store.Add("tags", body, ["name"]), true));
        qrs.MapGet("/virtualproxyconfig/full", () => Json(store.List("virtualProxies")));
        qrs.MapPost("/virtualproxyconfig", (JsonObject body) => Save(() => store.Add("virtualProxies", body, ["prefix", "sessionCookieHeaderName"],
            ("tags", "tags"), ("loadBalancingServerNodes", "serverNodes")), true));
        qrs.MapPut("/virtualproxyconfig/{id:guid}", (Guid id, JsonObject body) => Save(() => store.Replace("virtualProxies", id, body,
            ("tags", "tags"), ("loadBalancingServerNodes", "serverNodes"))));
        qrs.MapGet("/proxyservice/full", () => Json(store.List("proxyServices")));
        qrs.MapPut("/proxyservice/{id:guid}", (Guid id, JsonObject body) => Save(() => store.Replace("proxyServices", id, body,
            ("settings.virtualProxies", "virtualProxies"))));
        qrs.MapGet("/systemrule/full", () => Json(store.List("systemRules")));
        qrs.MapPost("/systemrule", (JsonObject body) => Save(() => store.Add("systemRules", body, ["name"], ("tags", "tags")), true));
        qrs.MapPut("/systemrule/{id:guid}", (Guid id, JsonObject body) => Save(() => store.Replace("systemRules", id, body, ("tags", "tags"))));

        app.MapGet("/{prefix}/hub", (HttpContext ctx, string prefix) =>
        {
            if (!ctx.Request.IsHttps)
            {
                return Results.NotFound();
            }
            var proxy = store.LinkedVirtualProxy(prefix);
            if (proxy == null)
            {
                return Results.NotFound($"No virtual proxy with prefix '{prefix}' is linked to a proxy service");
            }
            string auth = ctx.Request.Headers.Authorization;
            var claims = auth != null && auth.StartsWith("Bearer ") && (int?)proxy["authenticationMethod"] == 4
                ? VerifyJwt(auth.Substring(7).Trim(), (string)proxy["jwtPublicKeyCertificate"]) : null;
            var userId = (string)claims?[(string)proxy["jwtAttributeUserId"] ?? "userId"];
            var directory = (string)claims?[(string)proxy["jwtAttributeUserDirectory"] ?? "userDirectory"];
            if (string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(directory))
            {
                ctx.Response.Headers.WWWAuthenticate = "Bearer";
                return Results.Unauthorized();
            }
            return Results.Content($"<html><body>Hub '{WebUtility.HtmlEncode(prefix)}' for {WebUtility.HtmlEncode(directory)}\\{WebUtility.HtmlEncode(userId)}</body></html>", "text/html");
        });
        return app;
    }

    static IResult Json(JsonNode node) => Results.Content(node.ToJsonString(), "application/json; charset=utf-8");

    static IResult Save(Func<JsonObject> save, bool created = false)
    {
        try
        {
            var saved = save();
            return saved == null ? Results.NotFound() : created ? Results.Content(saved.ToJsonString(), "application/json; charset=utf-8", null, 201) : Json(saved);
        }
        catch (ArgumentException e)
        {
            return Results.BadRequest(e.Message);
        }
    }

    /// <summary>Payload of an RS256 JWT whose signature the certificate's (or public key's) RSA key verifies and that has not expired, else null.</summary>
    static JsonObject VerifyJwt(string jwt, string certificatePem)
    {
        try
        {
            var parts = jwt.Split('.');
            var header = JsonNode.Parse(Base64UrlDecode(parts[0]));
            if (parts.Length != 3 || (string)header["alg"] != "RS256" || string.IsNullOrEmpty(certificatePem))
            {
                return null;
            }
            using var rsa = RSA.Create();
            if (certificatePem.Contains("BEGIN CERTIFICATE"))
            {
                using var cert = X509Certificate2.CreateFromPem(certificatePem);
                rsa.ImportParameters(cert.GetRSAPublicKey().ExportParameters(false));
            }
            else
            {
                rsa.ImportFromPem(certificatePem);
            }
            if (!rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Base64UrlDecode(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                return null;
            }
            var payload = JsonNode.Parse(Base64UrlDecode(parts[1])).AsObject();
            var exp = payload["exp"];
            return exp != null && DateTimeOffset.FromUnixTimeSeconds((long)exp) < DateTimeOffset.UtcNow ? null : payload;
        }
        catch (Exception)
        {
            return null;
        }
    }

    static byte[] Base64UrlDecode(string s) => System.Buffers.Text.Base64Url.DecodeFromChars(s);
}
