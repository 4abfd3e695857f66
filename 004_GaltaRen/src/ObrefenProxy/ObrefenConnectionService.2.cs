/*
 * Keeps one cached connection configuration for a remote server and logs in to that server to get
 * a session cookie. The server's URL, user, DES-encrypted password, certificate path and auth mode
 * live in a single database row under a fixed id, read and written through units of work from
 * _sessionProvider. LoadConfig reads that row, decrypts the password, calls GetLoginToken for an
 * XSRF token and cookie, then calls Authenticate and caches the result in _configuration.
 * GetConnectionConfiguration loads lazily, SetServer saves and then reloads, and
 * ResetConnectionConfiguration clears the cache so the next Get logs in again. TestServer runs the
 * same two HTTP steps without touching the database or the cache.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

using Marten;

using Npgsql;

using Garvovex.ServiceUtils.Persistence.Pgsql;
using Garvovex.ServiceUtils.Configuration;
using Garvovex.ServiceUtils.Logging;
using Garvovex.ServiceUtils.Providers.Interfaces;
using Garvovex.ServiceUtils.Http.Extensions;

using GaltaRen.DataAccess;
using GaltaRen.Model;

using System;
using System.Net;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Linq;
using System.Threading.Tasks;

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;

using System.Net.Security;
using System.Security.Authentication;

namespace GaltaRen.ObrefenProxy
{
    public class ObrefenConnectionService : IObrefenConnectionService
    {
        /// <summary>
        /// Not readonly because reconnectDatabase replaces it with a provider built on a new Marten
        /// store. SetServer and LoadConfig both check it for null before use.
        /// </summary>
        private ISessionProvider _sessionProvider;
        /// <summary>
        /// Cached result of LoadConfig; null means not loaded yet. LoadConfig sets an empty
        /// configuration when there is no session provider or no stored row, so Server and Cookie
        /// stay null and the next GetConnectionConfiguration tries loading again.
        /// </summary>
        private ObrefenConnectionConfiguration _configuration;

        private readonly IDbConnectionFactory _factory;
        private readonly ILogger _logger;

        /// <summary>
        /// Configuration source that reconnectDatabase reads the "Postgres" section from.
        /// </summary>
        private IConfiguration Configuration { get; }

        /// <summary>
        /// Fixed row id, so only one server entry is kept: SetServer inserts or updates under it
        /// and LoadConfig reads it back.
        /// </summary>
        private static readonly Guid _id = Guid.Parse("0ac0bcce-28ab-472b-a0ee-e0cdc1aca786");

        /// <summary>
        /// Key and IV bytes shared by Crypt and Decrypt. DES needs both to be 8 bytes long, and
        /// changing either means stored passwords no longer decrypt to their original text.
        /// </summary>
        byte[] key = Encoding.ASCII.GetBytes("KEY_HERE");
        byte[] iv = Encoding.ASCII.GetBytes("IV__HERE");

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="sessionProvider"></param>
        /// <param name="db"></param>
        /// <param name="configuration"></param>
        public ObrefenConnectionService(
            ISessionProvider sessionProvider,
            IDbConnectionFactory db,
            IConfiguration configuration)
        {
            _sessionProvider = sessionProvider;
            _factory = db;
            Configuration = configuration;
            _logger = LoggingProvider.CreateLogger<ObrefenConnectionService>(); ;
        }

        /// <summary>
        /// Get the OBREFEN connection configuration
        /// </summary>
        /// <returns></returns>
        public async Task<ObrefenConnectionConfiguration> GetConnectionConfiguration()
        {
            // A configuration missing Server or Cookie forces a reload, and with it a new login. A
            // failed login leaves Cookie as an empty string rather than null, so that result stays
            // cached until ResetConnectionConfiguration is called.
            if (_configuration == null || _configuration.Server == null || _configuration.Cookie == null)
            {
                // Network and database failures inside LoadConfig propagate to the caller, and
                // _configuration keeps its previous value.
                await LoadConfig();
            }

            return _configuration;
        }

        /// <summary>
        /// Reset the cached OBREFEN connection configuration
        /// </summary>
        public void ResetConnectionConfiguration()
        {
            // Only clears the cache. The next GetConnectionConfiguration call rereads the row and
            // performs a fresh login.
            _configuration = null;
        }

        /// <summary>
        /// Reconnect database
        /// </summary>
        public void reconnectDatabase()
        {
            // Builds a new Marten store from the "Postgres" configuration section and swaps in a
            // session provider over it.
            PostgresConfiguration postgresConfig = Configuration.CreateOrDefault<PostgresConfiguration>("Postgres", null);
            // A missing or empty password stops the reconnection with an exception before any
            // store is built, so _sessionProvider keeps its old value.
            if (postgresConfig.Password == null || postgresConfig.Password.IsEmpty())
            {
                _logger.LogError("ObrefenConnectionService.reconnectDatabase::Database password does not set.");
                throw new Exception("Database password does not set.");
            }

            IDocumentStore store = null;

            try
            {
                // The connection lambda is stored in the store options, so _factory.Create runs
                // whenever Marten opens a connection, not here. Documents go into the "galtaren"
                // schema.
                store = Marten.DocumentStore.For(config =>
                {
                    config.Connection(() => _factory.Create(postgresConfig));
                    config.DatabaseSchemaName = "galtaren";
                });
            }
            catch (Exception ex)
            {
                // Rethrown as a plain Exception carrying only the message, so callers lose the
                // original exception type.
                _logger.LogError("ObrefenConnectionService.reconnectDatabase::" + ex.Message); ;
                throw new Exception(ex.Message);
            }

            // Each unit of work from the new provider wraps the same store instance captured by
            // the lambda.
            _sessionProvider = new SessionProvider(() => { return new UnitOfWork(store); });
        }

        /// <summary>
        /// Set the obrefen connection configuration
        /// </summary>
        /// <param name="url"></param>
        /// <param name="user"></param>
        /// <param name="password"></param>
        /// <param name="certPath"></param>
        /// <returns></returns>
        public async Task SetServer(string url, string user, string password, string certPath, bool authModeDisable)
        {
            // Encrypted before touching the database, so a null password makes Encoding.GetBytes
            // throw ArgumentNullException and nothing is saved.
            string encrypted = Crypt(password);

            // DB connetion is uninitial, reconnect db
            if (_sessionProvider == null)
            {
                _logger.LogWarning("ObrefenConnectionService.SetServer::Cannot find postgres session, Reconnect now ...");
                // Throws if the Postgres password is not configured, which aborts SetServer before
                // any write.
                reconnectDatabase();
            }

            using (var uow = _sessionProvider.CreateUnitOfWork())
            {
                // Upsert keyed by the fixed id: insert on the first call, update the existing row
                // afterwards.
                var svr = await uow.ObrefenServer.GetById(_id);

                if (svr == null)
                    uow.ObrefenServer.Insert(new ObrefenServer { Id = _id, Url = url, User = user, Password = encrypted, CertPath = certPath, AuthModeDisable = authModeDisable });
                else
                {
                    svr.Url = url;
                    svr.User = user;
                    svr.Password = encrypted;
                    svr.CertPath = certPath;
                    svr.AuthModeDisable = authModeDisable;
                    uow.ObrefenServer.Update(svr);
                }

                // Committed before LoadConfig so that the reload reads the values just written.
                await uow.SaveChangesAsync();
            }

            // Logs in with the new settings right away. If the login throws, the row has already
            // been saved and stays saved.
            await LoadConfig();
        }

        /// <summary>
        /// Get login token and XSRF cookie before login
        /// </summary>
        /// <param name="host"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        public async Task<List<string>> GetLoginToken(Uri host, string path)
        {
            // chedck if certificated file exists
            if (!((IEnumerable<char>)path).IsEmpty() && !File.Exists(path))
            {
                // An empty path skips this check. The certificate file is only opened later,
                // inside the validation callback.
                _logger.LogError("ObrefenConnectionService.GetLoginToken::The Certificate Path does not exists.");
                throw new Exception("The Certificate Path does not exists.");
            }

            // Filled with every XSRF-TOKEN value found and then one combined cookie string as the
            // last item. Authenticate reads item 0 as the token and item 1 as the cookie.
            List<string> result = new List<string>();
            try
            {
                // prepare HTTP client
                var handler = new HttpClientHandler()
                {
                    ServerCertificateCustomValidationCallback = (HttpRequestMessage message, X509Certificate2 cert, X509Chain chain, SslPolicyErrors sslPolicyErrors) =>
                    {
                        // Decision order: a host name mismatch is always rejected, no errors is
                        // accepted, and chain errors get a second check against the certificate
                        // file at path. Any other error is rejected.
                        if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
                        {
                            return false;
                        }

                        if (sslPolicyErrors == SslPolicyErrors.None)
                        {
                            return true;
                        }

                        // allow self-signed certificate
                        if ((sslPolicyErrors & (SslPolicyErrors.RemoteCertificateChainErrors)) != 0)
                        {
                            // Private chain that trusts the file's certificate as an extra store,
                            // allows an unknown root and skips revocation lookups.
                            X509Chain privateChain = new X509Chain();
                            privateChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                            privateChain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                            privateChain.ChainPolicy.ExtraStore.Add(new X509Certificate2(path));
                            var valid = privateChain.Build(cert);

                            // The last chain element is the top of the chain that was built,
                            // compared next with the file's certificate byte for byte.
                            X509Certificate2 root = privateChain.ChainElements[privateChain.ChainElements.Count - 1].Certificate;
                            var matchesExpected = valid && root.RawData.SequenceEqual(new X509Certificate2(path).RawData);

                            // Rebuilds the chain the platform supplied. If it succeeds, the
                            // certificate is accepted even when the file comparison fails.
                            var validSelfSl = chain.Build(cert);

                            return matchesExpected || validSelfSl;
                        }

                        return false;
                    },
                    ClientCertificateOptions = ClientCertificateOption.Manual,
                    SslProtocols = SslProtocols.Tls12,
                    AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                    AllowAutoRedirect = false
                };
                var client = new HttpClient(handler);
                client.AddHeaders(new Dictionary<string, string>()
                    {
                        { "Cache-Control","no-cache" },
                        { "Accept-Charset","utf-8" },
                        { "Connection","close" },
                        { "Accept","*/*" },
                        { "Mode","cors"}
                    });

                var loginurl = new Uri(host, host.AbsolutePath.TrimEnd('/') + "/login");
                // AllowAutoRedirect is false, so a redirect here is not followed and leaves the
                // result list empty.
                var response = await client.GetAsync(loginurl);
                // xsrf token
                string token = string.Empty;

                // Only a 200 response is read, and any other status returns an empty list.
                // GetValues throws if the response has no Set-Cookie header, and that is rethrown
                // below.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    var cookies = response.Headers.GetValues("Set-Cookie");
                    var xsrfCookie = string.Empty;
                    // Splitting on ';' turns cookie attributes such as Path into separate parts,
                    // and all of them are appended to the cookie string.
                    foreach (var cookie in cookies.SelectMany(c => c.Split(';', StringSplitOptions.RemoveEmptyEntries)))
                    {
                        // Get XSRF-TOKEN
                        if (cookie.IndexOf("XSRF-TOKEN") >= 0)
                        {
                            // Drops the 11 characters of "XSRF-TOKEN=". For example,
                            // "XSRF-TOKEN=abc" yields "abc".
                            token = cookie.Trim().Substring(11);
                            result.Add(token);
                        }
                        // Each part is appended with a trailing "; ". For example,
                        // "XSRF-TOKEN=abc; Path=/" becomes "XSRF-TOKEN=abc;  Path=/; " (the Path
                        // part keeps its leading space).
                        xsrfCookie += cookie + "; ";
                    }
                    // add XSRF cookie
                    result.Add(xsrfCookie);
                }

                return result;
            }
            catch (Exception ex)
            {
                // Only the message survives the rethrow. The original exception type and inner
                // exception are dropped.
                _logger.LogError(".ObrefenConnectionService.GetLoginToken::" + ex.Message);
                throw new Exception(ex.Message ?? "");
            }
        }

        /// <summary>
        /// check login of obrefen
        /// </summary>
        /// <returns></returns>
        public async Task<bool> TestServer(string url, string user, string password, string path, bool AuthModeDisable)
        {
            // True only when Authenticate returns a non-empty session cookie. Exceptions from
            // either step reach the caller instead of producing false.
            bool result = false;
            var xsrfToken = await GetLoginToken(new Uri(url), path);

            var session = await Authenticate(new Uri(url), user, password, path, xsrfToken, AuthModeDisable);

            if (!string.IsNullOrEmpty(session))
            {
                // Login has been established
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Call QRC login with user and password
        /// </summary>
        /// <param name="host"></param>
        /// <param name="user"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        private async Task<string> Authenticate(Uri host, string user, string password, string path, List<string> token, bool AuthModeDisable)
        {
            // Uses the same certificate callback and headers as GetLoginToken, so both steps
            // accept the same servers.
            try
            {
                // prepare HTTP client
                var handler = new HttpClientHandler()
                {
                    ServerCertificateCustomValidationCallback = (HttpRequestMessage message, X509Certificate2 cert, X509Chain chain, SslPolicyErrors sslPolicyErrors) =>
                    {
                        if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
                        {
                            return false;
                        }

                        if (sslPolicyErrors == SslPolicyErrors.None)
                        {
                            return true;
                        }

                        // allow self-signed certificate
                        if ((sslPolicyErrors & (SslPolicyErrors.RemoteCertificateChainErrors)) != 0)
                        {
                            X509Chain privateChain = new X509Chain();
                            privateChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                            privateChain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                            privateChain.ChainPolicy.ExtraStore.Add(new X509Certificate2(path));
                            var valid = privateChain.Build(cert);

                            X509Certificate2 root = privateChain.ChainElements[privateChain.ChainElements.Count - 1].Certificate;
                            var matchesExpected = valid && root.RawData.SequenceEqual(new X509Certificate2(path).RawData);

                            var validSelfSl = chain.Build(cert);

                            return matchesExpected || validSelfSl;
                        }

                        return false;
                    },
                    ClientCertificateOptions = ClientCertificateOption.Manual,
                    SslProtocols = SslProtocols.Tls12,
                    AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                    AllowAutoRedirect = false
                };
                var client = new HttpClient(handler);
                client.AddHeaders(new Dictionary<string, string>()
                    {
                        { "Cache-Control","no-cache" },
                        { "Accept-Charset","utf-8" },
                        { "Connection","close" },
                        { "Accept","*/*" },
                        { "Mode","cors"}
                    });

                #region call login
                // url
                string url = $"{host}/j_spring_security_check";
                // With AuthModeDisable the user name goes in a federation_user header and the
                // login is a GET with no body. Otherwise j_username and j_password are posted as a
                // form.
                if (AuthModeDisable)
                {
                    // add federation_user to header
                    client.DefaultRequestHeaders.Add("federation_user", user);
                }
                else
                {
                    // credentials are sent in the request body
                }
                // add CSRF
                if (token.Count > 1)
                {
                    if (AuthModeDisable)
                    {
                        url += "?";
                    }
                    else
                    {
                        url += "?";
                    }
                    url += $"_csrf={token[0]}";
                    client.DefaultRequestHeaders.Add("Cookie", token[1]);
                }

                // full URL for login
                var login_url = new Uri(url);

                // body
                var parameters = new Dictionary<string, string>();
                if (!AuthModeDisable)
                {
                    // A null user or password is sent as an empty field rather than omitted.
                    parameters.Add("j_username", user ?? string.Empty);
                    parameters.Add("j_password", password ?? string.Empty);
                }

                // start login
                HttpResponseMessage response = null;
                if (AuthModeDisable)
                {
                    response = await client.GetAsync(login_url);
                }
                else
                {
                    response = await client.PostAsync(login_url, new FormUrlEncodedContent(parameters));
                }

                // QRC session cookie
                string sessionCookie = string.Empty;
                // Redirect and Found are both 302, so only a 302 is examined. Every other status
                // returns an empty string, which callers read as a failed login.
                if (response.StatusCode == HttpStatusCode.Redirect || response.StatusCode == HttpStatusCode.Found)
                {
                    // Throws when the 302 has no Set-Cookie header, and that surfaces as an
                    // exception from Authenticate.
                    var cookies = response.Headers.GetValues("Set-Cookie");
                    var redirectUrl = response.Headers.Location;

                    // check for the value parameter
                    if (redirectUrl.OriginalString.Contains("error", StringComparison.InvariantCultureIgnoreCase))
                    {
                        throw new Exception("Invalid username or password");
                    }

                    // check for presence of cookie in request header and
                    // that the path is not pointing to login or error 
                    if (cookies.Any() && !string.IsNullOrEmpty(redirectUrl.OriginalString)
                        && !redirectUrl.OriginalString.Contains("login", StringComparison.InvariantCultureIgnoreCase)
                        && !redirectUrl.OriginalString.Contains("error", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // extract session cookie
                        foreach (var cookie in cookies)
                        {
                            // Keeps only the name=value part before the first ';', dropping
                            // attributes.
                            var part = cookie.Split(';', StringSplitOptions.RemoveEmptyEntries)[0];
                            // change cookie name
                            if (part.IndexOf("XSRF-TOKEN") >= 0)
                            {
                                part.Replace("XSRF-TOKEN", "X-XSRF-TOKEN");
                            }
                            // Joins the cookie parts with "; ". For example, "JSESSIONID=1;
                            // Path=/" and "X=2" give "JSESSIONID=1; X=2".
                            sessionCookie += string.IsNullOrEmpty(sessionCookie) ? part : "; " + part;
                        }

                        // login suceeds, get QRC session cookie
                        // set absolute url
                        login_url = redirectUrl.IsAbsoluteUri ? redirectUrl : new Uri($"{response.RequestMessage.RequestUri.Scheme}://{response.RequestMessage.RequestUri.Authority}{redirectUrl.OriginalString}");

                        // check validity of redirect url
                        client.AddHeaders(new Dictionary<string, string>() { { "Cookie", sessionCookie } });
                        // A relative Location is resolved against the request's scheme and
                        // authority before this GET, which carries the session cookie.
                        var centralNodeUrl = await client.GetAsync(login_url);
                        // Redirects are not followed, so only a 2xx reply keeps the cookie. A
                        // further 3xx or an error clears it.
                        sessionCookie = centralNodeUrl.IsSuccessStatusCode ? sessionCookie : string.Empty;
                    }
                }

                #endregion

                // An empty string means no session was established. TestServer turns it into
                // false, and LoadConfig caches it as the Cookie.
                return sessionCookie;
            }
            catch (Exception ex)
            {
                _logger.LogError("ObrefenConnectionService.Authenticate::" + ex.Message);
                throw new Exception(ex.Message);
            }
        }

        #region private methods

        /// <summary>
        /// Reads the stored server row and performs the full login to rebuild _configuration.
        /// Unlike SetServer, it does not reconnect the database when no session provider is
        /// present.
        /// </summary>
        private async Task LoadConfig()
        {
            if (_sessionProvider == null)
            {
                _configuration = new ObrefenConnectionConfiguration();
                return;
            }

            ObrefenServer svr;
            // The unit of work is disposed before the HTTP calls, so no database session stays
            // open during the login.
            using (var uow = _sessionProvider.CreateUnitOfWork())
                svr = await uow.ObrefenServer.GetById(_id);

            if (svr == null)
            {
                _configuration = new ObrefenConnectionConfiguration();
                return;
            }

            // Falls back to the stored text when decryption throws, so a password saved as plain
            // text still works.
            var decrypted = Decrypt(svr.Password);

            // An invalid stored URL makes the Uri constructor throw, and _configuration is left
            // unchanged.
            var host = new Uri(svr.Url);

            var xsrfToken = await GetLoginToken(host, svr.CertPath);
            var session = await Authenticate(host, svr.User, decrypted, svr.CertPath, xsrfToken, svr.AuthModeDisable);

            // The decrypted password is kept in the cached configuration alongside the session
            // cookie.
            _configuration =
                new ObrefenConnectionConfiguration
                {
                    Server = host,
                    Cookie = session,
                    UserName = svr.User,
                    Password = decrypted,
                    CertPath = svr.CertPath,
                    AuthModeDisable = svr.AuthModeDisable
                };
        }

        /// <summary>
        /// Encrypts the UTF-16 bytes of the text with DES using the default CBC mode and PKCS7
        /// padding, then Base64-encodes the result. For example, an 8-character password → 16 bytes
        /// → padded to 24 bytes → 32 Base64 characters.
        /// </summary>
        private string Crypt(string text)
        {
            DES des = DES.Create();
            ICryptoTransform ct = des.CreateEncryptor(key, iv);
            byte[] input = Encoding.Unicode.GetBytes(text);
            string resultStr = Convert.ToBase64String(ct.TransformFinalBlock(input, 0, input.Length));

            return resultStr;
        }

        /// <summary>
        /// Reverses Crypt. Any failure, including null or non-Base64 input or bad padding, returns
        /// the input unchanged instead of throwing.
        /// </summary>
        private string Decrypt(string text)
        {
            try
            {
                DES des = DES.Create();
                ICryptoTransform ct = des.CreateDecryptor(key, iv);
                byte[] input = Convert.FromBase64String(text);
                byte[] result = ct.TransformFinalBlock(input, 0, input.Length);
                string resultStr = Encoding.Unicode.GetString(result);

                return resultStr;
            }
            catch (Exception)
            {
                // Do not decrypt, old policy data will not encrypt data.
                return text;
            }
        }
        #endregion
    }
}
