/*
 * Keeps the connection settings for one remote server in the Postgres document store and turns
 * them into a logged-in session cookie. SetServer saves the settings under a fixed id with the
 * password AES-GCM encrypted, then LoadConfig reads them back and decrypts the password.
 * LoadConfig then fetches an XSRF token and cookies from the server's /login page through
 * GetLoginToken and sends the credentials through Authenticate. The result is cached in
 * _configuration, which GetConnectionConfiguration fills on demand and
 * ResetConnectionConfiguration clears. Both HTTP steps build their own HttpClient whose
 * certificate check also accepts a chain ending in the certificate file at CertPath.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Authentication;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Marten;
using System.Security.Cryptography;
using Garvovex.ServiceUtils.Configuration;
using Garvovex.ServiceUtils.Logging;
using Garvovex.ServiceUtils.Http.Extensions;
using Garvovex.ServiceUtils.Persistence.Pgsql;
using System.Security.Cryptography.X509Certificates;
using GaltaRen.DataAccess;

namespace GaltaRen.ObrefenProxy
{
    public class ObrefenConnectionService : IObrefenConnectionService
    {
        /// <summary>
        /// Fixed document id: SetServer and LoadConfig always read and write this one id, so at
        /// most one server record is kept.
        /// </summary>
        static readonly Guid _id = Guid.Parse("0ac0bcce-28ab-472b-a0ee-e0cdc1aca786");

        /// <summary>
        /// Not readonly: ReconnectDatabase replaces it, and SetServer calls ReconnectDatabase when
        /// it is null.
        /// </summary>
        private ISessionProvider _sessionProvider;

        /// <summary>
        /// Cached result of LoadConfig; null means the next GetConnectionConfiguration loads it
        /// again.
        /// </summary>
        private ObrefenConnectionConfiguration _configuration = null;

        private IConfiguration Configuration { get; }

        private readonly ILogger _logger;

        private readonly IDbConnectionFactory _factory;

        /// <summary>
        /// Key and IV for the DES pair Crypt and Decrypt, used only to recognise and read passwords
        /// stored in that format.
        /// </summary>
        private byte[] key = { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 };
        private byte[] iv = { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 };

        /// <summary>
        /// Encrypts every password that SetServer stores; the parameterless constructor takes its
        /// key from MasterKeyProvider.
        /// </summary>
        private WindowsAesGcmEncryptionService encryptionService = new WindowsAesGcmEncryptionService();

        public ObrefenConnectionService(ISessionProvider sessionProvider, IDbConnectionFactory db, IConfiguration configuration)
        {
            _sessionProvider = sessionProvider;
            _factory = db;
            Configuration = configuration;
            _logger = LoggingProvider.CreateLogger<ObrefenConnectionService>();
        }

        /// <summary>
        /// Reloads when nothing is cached or the cache lacks Server or Cookie. An empty Cookie
        /// string is not null, so a login that produced an empty cookie stays cached until
        /// ResetConnectionConfiguration.
        /// </summary>
        public async Task<ObrefenConnectionConfiguration> GetConnectionConfiguration()
        {
            if (_configuration == null || _configuration.Server == null || _configuration.Cookie == null)
            {
                await LoadConfig();
            }

            return _configuration;
        }

        /// <summary>
        /// Drops the cache so the next GetConnectionConfiguration reads the database and logs in
        /// again.
        /// </summary>
        public void ResetConnectionConfiguration()
        {
            _configuration = null;
        }

        /// <summary>
        /// Builds a new document store from the Postgres configuration section and swaps in a
        /// session provider over it.
        /// </summary>
        public void ReconnectDatabase()
        {
            var postgresConfig = Configuration.CreateOrDefault<PostgresConfiguration>("Postgres", null);
            // A missing or empty password is rejected before any connection attempt.
            if (postgresConfig.Password == null || postgresConfig.Password.IsEmpty())
            {
                _logger.LogError("ObrefenConnectionService.ReconnectDatabase::Database password does not set.");
                throw new Exception("Database password does not set.");
            }
            IDocumentStore documentStore = null;
            try
            {
                documentStore = CreateDocumentStore(_factory, postgresConfig);
            }
            catch (Exception e)
            {
                // The caught exception is replaced by a plain Exception carrying only its message,
                // so callers see neither its type nor its stack trace.
                _logger.LogError("ObrefenConnectionService.ReconnectDatabase::" + e.Message);
                throw new Exception(e.Message);
            }

            // The factory passed to SessionProvider wraps this one store in a new UnitOfWork each
            // time it is invoked.
            _sessionProvider = new SessionProvider(() => new UnitOfWork(documentStore));
        }

        /// <summary>
        /// All documents of the returned store live in the galtaren schema; factory.Create runs
        /// inside Marten's configuration callback.
        /// </summary>
        public static IDocumentStore CreateDocumentStore(IDbConnectionFactory factory, PostgresConfiguration postgresConfig)
        {
            return DocumentStore.For(config =>
            {
                // Marten takes a data source: built from the factory's connection, with its
                // certificate validation.
                var connection = factory.Create(postgresConfig);
                var dataSource = new Npgsql.NpgsqlDataSourceBuilder(connection.ConnectionString);
                dataSource.UseUserCertificateValidationCallback(connection.UserCertificateValidationCallback);
                config.Connection(dataSource.Build());
                config.DatabaseSchemaName = "galtaren";
            });
        }

        /// <summary>
        /// Encrypts first, so an invalid key throws before anything is saved, and a blank password
        /// encrypts to null. Then inserts the fixed-id record or overwrites every field of the
        /// existing one, commits, and calls LoadConfig, which contacts the server. If that login
        /// fails, the exception reaches the caller even though the settings are already saved.
        /// </summary>
        public async Task SetServer(string url, string user, string password, string certPath, bool authModeDisable)
        {
            string enc = encryptionService.Encrypt(password);
            if (_sessionProvider == null)
            {
                _logger.LogWarning("ObrefenConnectionService.SetServer::Cannot find postgres session, Reconnect now ...");
                ReconnectDatabase();
            }
            using (var uow = _sessionProvider.CreateUnitOfWork())
            {
                var server = await uow.ObrefenServer.GetById(_id);
                if (server == null)
                {
                    uow.ObrefenServer.Insert(new Model.ObrefenServer { Id = _id, Url = url, User = user, Password = enc, CertPath = certPath, AuthModeDisable = authModeDisable });
                }
                else
                {
                    server.Url = url;
                    server.User = user;
                    server.Password = enc;
                    server.CertPath = certPath;
                    server.AuthModeDisable = authModeDisable;

                    uow.ObrefenServer.Update(server);
                }
                await uow.SaveChangesAsync();
            }
            await LoadConfig();
        }

        /// <summary>
        /// Requests host/login and collects what Authenticate needs. When an XSRF-TOKEN cookie is
        /// present its value comes first, and the last item is every Set-Cookie piece joined by ';
        /// '. A non-200 reply gives an empty list. A non-empty path must name an existing file,
        /// because the certificate check loads it.
        /// </summary>
        public async Task<List<string>> GetLoginToken(Uri host, string path)
        {
            if (!path.IsEmpty() && !File.Exists(path))
            {
                _logger.LogError("ObrefenConnectionService.GetLoginToken::The Certificate Path does not exists.");
                throw new Exception("The Certificate Path does not exists.");
            }
            List<string> result = new List<string>();
            try
            {
                // Accepts a certificate with no errors. With chain errors only, it accepts if a
                // chain built with the CertPath file as an extra store ends in a root
                // byte-identical to that file, or if the supplied chain builds again. That custom
                // chain allows unknown roots and skips revocation. Any other error, such as a name
                // mismatch, is rejected. Redirects are not followed and only TLS 1.2 is offered.
                var httpClientHandler = new HttpClientHandler
                {
                    ServerCertificateCustomValidationCallback = (message, cert, chain, sslPolicyErrors) =>
                    {
                        if (sslPolicyErrors == SslPolicyErrors.None)
                        {
                            return true;
                        }
                        if (sslPolicyErrors == SslPolicyErrors.RemoteCertificateChainErrors)
                        {
                            var customChain = new X509Chain { ChainPolicy = { RevocationMode = X509RevocationMode.NoCheck,
                                                        VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority } };
                            customChain.ChainPolicy.ExtraStore.Add(new X509Certificate2(path));
                            var isChainValid = customChain.Build(cert);
                            // [^1] is the last chain element, the root end of the built chain.
                            var rootCert = customChain.ChainElements[^1].Certificate;
                            isChainValid = isChainValid && rootCert.RawData.SequenceEqual(new X509Certificate2(path).RawData);
                            var isServerValid = chain.Build(cert);
                            return isChainValid || isServerValid;
                        }
                        return false;
                    },
                    ClientCertificateOptions = ClientCertificateOption.Manual,
                    SslProtocols = SslProtocols.Tls12,
                    AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                    AllowAutoRedirect = false
                };

                var client = new HttpClient(httpClientHandler);
                client.AddHeaders(new Dictionary<string, string>
                                         {
                                             {"Cache-Control","no-cache"},
                                             {"Accept-Charset","utf-8"},
                                             {"Connection","close"},
                                             {"Accept","*/*"},
                                             {"Mode","cors"},
                                         });
                Uri loginUrl = new Uri(host, host.AbsolutePath.TrimEnd('/') + "/login");
                var response = await client.GetAsync(loginUrl);
                var csrfToken = string.Empty;
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    // GetValues throws when the reply has no Set-Cookie header; the catch below
                    // turns that into a plain Exception.
                    IEnumerable<string> cookieValues = response.Headers.GetValues("Set-Cookie");
                    var cookieHeader = string.Empty;
                    // Splitting on ';' makes attributes such as Path separate pieces, and they are
                    // copied into cookieHeader along with the cookies.
                    var values = cookieValues.SelectMany(c => c.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
                    foreach (var val in values)
                    {
                        if (val.IndexOf("XSRF-TOKEN") >= 0)
                        {
                            // After trimming, drops the 11 characters of 'XSRF-TOKEN=': '
                            // XSRF-TOKEN=abc' becomes 'abc'.
                            csrfToken = val.Trim().Substring(11);
                            result.Add(csrfToken);
                        }
                        cookieHeader += val + "; ";
                    }
                    result.Add(cookieHeader);
                }
                return result;
            }
            catch (Exception e)
            {
                _logger.LogError(".ObrefenConnectionService.GetLoginToken::" + e.Message);
                throw new Exception(e.Message ?? "");
            }
        }

        /// <summary>
        /// Checks settings without saving them and returns true only when the login flow yields a
        /// non-empty session cookie. Failures inside GetLoginToken or Authenticate throw rather
        /// than return false.
        /// </summary>
        public async Task<bool> TestServer(string url, string user, string password, string path, bool authModeDisable)
        {
            var token = await GetLoginToken(new Uri(url), path);
            var sessionCookie = await Authenticate(new Uri(url), user, password, path, token, authModeDisable);
            return !string.IsNullOrEmpty(sessionCookie);
        }

        /// <summary>
        /// Logs in at host/j_spring_security_check and returns the session cookie. It returns an
        /// empty string when the reply is not a 302 redirect or when the redirect target does not
        /// answer with success. With authModeDisable the user goes in a federation_user header on a
        /// GET; otherwise j_username and j_password are posted as a form, with null becoming empty.
        /// </summary>
        private async Task<string> Authenticate(Uri host, string user, string password, string path, List<string> token, bool authModeDisable)
        {
            try
            {
                // Same certificate check and handler settings as in GetLoginToken; because
                // redirects are off, the 302 from the login step is seen here.
                var httpClientHandler = new HttpClientHandler
                {
                    ServerCertificateCustomValidationCallback = (message, cert, chain, sslPolicyErrors) =>
                    {
                        if (sslPolicyErrors == SslPolicyErrors.None)
                        {
                            return true;
                        }
                        if (sslPolicyErrors == SslPolicyErrors.RemoteCertificateChainErrors)
                        {
                            var customChain = new X509Chain
                            {
                                ChainPolicy =
                                                {
                                                    RevocationMode = X509RevocationMode.NoCheck,
                                                    VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority
                                                }
                            };
                            customChain.ChainPolicy.ExtraStore.Add(new X509Certificate2(path));
                            var isChainValid = customChain.Build(cert);
                            var rootCert = customChain.ChainElements[^1].Certificate;
                            isChainValid = isChainValid && rootCert.RawData.SequenceEqual(new X509Certificate2(path).RawData);
                            var isServerValid = chain.Build(cert);
                            return isChainValid || isServerValid;
                        }
                        return false;
                    },
                    ClientCertificateOptions = ClientCertificateOption.Manual,
                    SslProtocols = SslProtocols.Tls12,
                    AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                    AllowAutoRedirect = false
                };

                var client = new HttpClient(httpClientHandler);
                client.AddHeaders(new Dictionary<string, string>
                                         {
                                             {"Cache-Control","no-cache"},
                                             {"Accept-Charset","utf-8"},
                                             {"Connection","close"},
                                             {"Accept","*/*"},
                                             {"Mode","cors"},
                                         });
                Dictionary<string, string> content = new Dictionary<string, string>();
                string url = string.Format("{0}/j_spring_security_check", host);
                if (authModeDisable)
                {
                    client.DefaultRequestHeaders.Add("federation_user", user);
                }
                else
                {
                    content["j_username"] = user ?? string.Empty;
                    content["j_password"] = password ?? string.Empty;
                }

                // token[0] is the XSRF value and token[1] the cookie header only when
                // GetLoginToken found an XSRF cookie; with no XSRF cookie the list has one item
                // and neither is sent.
                if (token.Count > 1)
                {
                    url += string.Format("?_csrf={0}", token[0]);
                    client.DefaultRequestHeaders.Add("Cookie", token[1]);
                }
                Uri loginUrl = new Uri(url);

                HttpResponseMessage httpResponse = null;
                if (authModeDisable)
                {
                    httpResponse = await client.GetAsync(loginUrl);
                }
                else
                {
                    httpResponse = await client.PostAsync(loginUrl, new FormUrlEncodedContent(content));
                }

                string sessionCookie = string.Empty;
                // Only a 302 can carry a session; any other status returns the empty string.
                if (httpResponse.StatusCode == HttpStatusCode.Found)
                {
                    var cookies = httpResponse.Headers.GetValues("Set-Cookie");
                    var location = httpResponse.Headers.Location;
                    // A redirect to a location containing 'error' means the login was refused; the
                    // exception is caught below and rethrown with the same message.
                    if (location.OriginalString.Contains("error", StringComparison.InvariantCultureIgnoreCase))
                    {
                        throw new Exception("Invalid username or password");
                    }
                    // A redirect back to a login page also counts as a failure, and no cookie is
                    // returned in that case.
                    if (cookies.Any() && !string.IsNullOrEmpty(location.OriginalString)
                        && !location.OriginalString.Contains("login", StringComparison.InvariantCultureIgnoreCase)
                        && !location.OriginalString.Contains("error", StringComparison.InvariantCultureIgnoreCase))
                    {
                        foreach (var cookie in cookies)
                        {
                            // Keeps just the name=value part of each Set-Cookie and drops its
                            // attributes: cookies 'a=1; Path=/' and 'b=2' give 'a=1; b=2'.
                            var part = cookie.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)[0];
                            sessionCookie += string.IsNullOrEmpty(sessionCookie) ? part : "; " + part;
                        }
                        // A relative Location is resolved against the login request's URI. The
                        // redirect is then followed by hand with the session cookie, and the
                        // cookie is kept only if that request succeeds.
                        url = new Uri(httpResponse.RequestMessage.RequestUri, location).AbsoluteUri;
                        client.AddHeaders(new Dictionary<string, string> { { "Cookie", sessionCookie } });
                        httpResponse = await client.GetAsync(new Uri(url));
                        sessionCookie = httpResponse.IsSuccessStatusCode ? sessionCookie : string.Empty;
                    }
                }
                return sessionCookie;
            }
            catch (Exception e)
            {
                _logger.LogError("ObrefenConnectionService.Authenticate::" + e.Message);
                throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// Sets _configuration to an empty configuration when there is no session provider or no
        /// stored record. Otherwise it decrypts the password and logs in, so the server must be
        /// reachable.
        /// </summary>
        private async Task LoadConfig()
        {
            if (_sessionProvider == null)
            {
                _configuration = new ObrefenConnectionConfiguration();
                return;
            }
            Model.ObrefenServer server;
            using (var uow = _sessionProvider.CreateUnitOfWork())
            {
                server = await uow.ObrefenServer.GetById(_id);
            }
            if (server == null)
            {
                _configuration = new ObrefenConnectionConfiguration();
                return;
            }

            // Decrypt returns its input unchanged when DES decryption fails, so Crypt(decrypted)
            // equals the stored value only for DES text that round-trips.
            var decrypted = Decrypt(server.Password);
            if (Crypt(decrypted) == server.Password)
            {
                _logger.LogDebug("ObrefenConnectionService::update encryption algorithm");
                // Re-saves the plain password through SetServer, which stores it AES-GCM encrypted
                // and runs LoadConfig again; this call then still logs in and overwrites
                // _configuration itself.
                await SetServer(server.Url, server.User, decrypted, server.CertPath, server.AuthModeDisable);
            }
            else
            {
                // Any other stored value is taken as AES-GCM text; the service throws
                // WindowsAesGcmEncryptionException if its key cannot decrypt it.
                decrypted = encryptionService.Decrypt(server.Password);
            }

            var host = new Uri(server.Url);
            var token = await GetLoginToken(host, server.CertPath);
            var sessionCookie = await Authenticate(host, server.User, decrypted, server.CertPath, token, server.AuthModeDisable);
            _configuration = new ObrefenConnectionConfiguration()
            {
                Server = host,
                Cookie = sessionCookie,
                UserName = server.User,
                Password = decrypted,
                CertPath = server.CertPath,
                AuthModeDisable = server.AuthModeDisable
            };
        }
        /// <summary>
        /// DES with the fixed key and IV over the UTF-16 bytes of text, using the algorithm's
        /// default mode and padding, returned as Base64.
        /// </summary>
        string Crypt(string text)
        {
            var des = DES.Create();
            var ct = des.CreateEncryptor(key, iv);
            var input = Encoding.Unicode.GetBytes(text);
            var output = ct.TransformFinalBlock(input, 0, input.Length);
            return Convert.ToBase64String(output);
        }
        /// <summary>
        /// Inverse of Crypt; any failure, such as text that is not Base64 or has bad padding,
        /// returns text unchanged instead of throwing.
        /// </summary>
        string Decrypt(string text)
        {
            try
            {
                var des = DES.Create();
                var ct = des.CreateDecryptor(key, iv);
                var input = Convert.FromBase64String(text);
                var output = ct.TransformFinalBlock(input, 0, input.Length);
                return Encoding.Unicode.GetString(output);
            }
            catch (Exception)
            {
                return text;
            }
        }

    }
}
