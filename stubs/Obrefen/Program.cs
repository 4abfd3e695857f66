// Stand-in for the Obrefen catalog server that 004_GaltaRen logs in to and forwards GETs to. Not the real
// product: it serves only those calls, under a base path (default /qdc). GET {base}/login hands out an
// XSRF-TOKEN cookie; {base}/j_spring_security_check logs in by POST with j_username/j_password, or by GET
// with a federation_user header (the disabled-auth mode), both with _csrf equal to that cookie, and answers
// 302 with a JSESSIONID cookie to {base}/ (or to {base}/login?error on bad credentials). Any other GET with
// a live session answers 200: the landing page for {base}/, else JSON derived from the request (path,
// query, session user); without one it answers 302 to {base}/login. Sessions expire after
// SessionTimeoutSeconds idle. Accounts come from obrefen-accounts.json.
// Settings (command line): --Obrefen:Port (8080), --Obrefen:BasePath (/qdc), --Obrefen:Accounts (data file),
// --Obrefen:SessionTimeoutSeconds (1800).
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Stubs.Obrefen;

public static class Program
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.Configuration.Sources.Clear();
        builder.Configuration.AddCommandLine(args);
        var cfg = builder.Configuration;
        var basePath = "/" + (cfg["Obrefen:BasePath"] ?? "qdc").Trim('/');
        var timeout = TimeSpan.FromSeconds(double.Parse(cfg["Obrefen:SessionTimeoutSeconds"] ?? "1800"));
        var accounts = JsonNode.Parse(File.ReadAllText(cfg["Obrefen:Accounts"] ?? Path.Combine(AppContext.BaseDirectory, "obrefen-accounts.json")))["accounts"]
            .AsArray().ToDictionary(a => (string)a["user"], a => (string)a["password"], StringComparer.OrdinalIgnoreCase);
        var xsrfTokens = new ConcurrentDictionary<string, bool>();
        var sessions = new ConcurrentDictionary<string, (string User, DateTime LastSeen)>();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, int.Parse(cfg["Obrefen:Port"] ?? "8080")));
        var app = builder.Build();

        app.MapGet(basePath + "/login", (HttpContext ctx) =>
        {
            var token = NewToken();
            xsrfTokens[token] = true;
            ctx.Response.Headers.SetCookie = $"XSRF-TOKEN={token}; Path={basePath}";
            return Results.Content("<html><body><form method=\"post\" action=\"j_spring_security_check\">Login</form></body></html>", "text/html");
        });

        app.MapMethods(basePath + "/j_spring_security_check", ["GET", "POST"], async (HttpContext ctx) =>
        {
            string csrf = ctx.Request.Query["_csrf"], cookie = ctx.Request.Cookies["XSRF-TOKEN"];
            if (csrf == null || csrf != cookie || !xsrfTokens.TryRemove(csrf, out _))
            {
                return Results.StatusCode(403);
            }
            string user = null;
            if (HttpMethods.IsGet(ctx.Request.Method))
            {
                string federated = ctx.Request.Headers["federation_user"];
                user = federated != null && accounts.ContainsKey(federated) ? federated : null;
            }
            else
            {
                // Like a servlet's request parameters: the form body, else the query string.
                var form = ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : null;
                string name = form?["j_username"].FirstOrDefault() ?? ctx.Request.Query["j_username"],
                    password = form?["j_password"].FirstOrDefault() ?? ctx.Request.Query["j_password"];
                user = name != null && accounts.TryGetValue(name, out var stored) && stored == password ? name : null;
            }
            var session = NewToken();
            if (user != null)
            {
                sessions[session] = (user, DateTime.UtcNow);
            }
            ctx.Response.Headers.SetCookie = $"JSESSIONID={session}; Path={basePath}; HttpOnly";
            return Results.Redirect(user != null ? basePath + "/" : basePath + "/login?error");
        });

        app.MapGet(basePath + "/{**path}", (HttpContext ctx, string path) =>
        {
            var id = ctx.Request.Cookies["JSESSIONID"];
            if (id == null || !sessions.TryGetValue(id, out var session) || DateTime.UtcNow - session.LastSeen > timeout)
            {
                if (id != null)
                {
                    sessions.TryRemove(id, out _);
                }
                return Results.Redirect(basePath + "/login");
            }
            sessions[id] = (session.User, DateTime.UtcNow);
            if (string.IsNullOrEmpty(path))
            {
                return Results.Content($"<html><body>Signed in as {WebUtility.HtmlEncode(session.User)}</body></html>", "text/html");
            }
            var query = new JsonObject();
            foreach (var q in ctx.Request.Query)
            {
                query[q.Key] = q.Value.ToString();
            }
            return Results.Content(new JsonObject { ["path"] = path, ["user"] = session.User, ["query"] = query }.ToJsonString(), "application/json; charset=utf-8");
        });
        return app;
    }

    static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
}
