/*
 * Hosts an HTTPS setup console for configuring and testing this service's OBREFEN, PG and QRS
 * connections, and for wiring a JWT-authenticated virtual proxy through QRS. The constructor
 * captures the full paths of the files in the Content/Setup folder once, and GetPage serves them
 * by exact file name. Every endpoint first calls IsAuthorized, which looks up the caller's user
 * header through the QRS client and requires the RootAdmin role; a failure returns 403 and nothing
 * else runs. Past that gate, each action catches its own exceptions and always answers with a JSON
 * ISetupResponse whose Result flag, not the HTTP status, reports failure. Setup actions run the
 * matching Test call before saving.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Net.Http.Headers;
using Garvovex.ServiceUtils.Configuration;
using Garvovex.ServiceUtils.Security.Jwt;
using GaltaRen.Sense;
using GaltaRen.Sense.Model;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Mime;
using GaltaRen.Extensions;
using Garvovex.ServiceUtils.Http;
using Garvovex.ServiceUtils.Http.Extensions;
using System.Security.Cryptography;
using System.Security.Authentication;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace GaltaRen.Controllers
{
    /// <summary>
    /// Routes resolve under v{version}/Setup, e.g. GET v1.0/Setup/ui/index.html for a console page
    /// or POST v1.0/Setup/pg_setup to store PG settings.
    /// </summary>
    [ApiController]
    [ApiVersion("1.0")]
    [Route("v{version:apiVersion}/[controller]")]
    public class SetupController : Controller
    {
        private readonly ObrefenProxy.IObrefenConnectionService _obrefenConnectionService;
        private readonly DataAccess.IDataConnectionService _dataConnectionService;
        private readonly IQrsConnectionService _qrsConnectionService;
        private readonly IConfiguration _configuration;
        private readonly IQrsRestClient _qrsClient;

        private readonly ILogger _logger;
        /// <summary>
        /// Full paths of the setup console's static files, read once at construction and searched
        /// by GetPage on every request; assigned only when the Content/Setup directory exists.
        /// </summary>
        private readonly string[] _contentFiles;

        public SetupController(
            ObrefenProxy.IObrefenConnectionService obrefen,
            DataAccess.IDataConnectionService data,
            IQrsConnectionService qrs,
            IQrsRestClient qrsClient,
            IConfiguration configuration,
            ILoggerFactory loggerFactory)
        {
            _obrefenConnectionService = obrefen;
            _dataConnectionService = data;
            _qrsConnectionService = qrs;
            _qrsClient = qrsClient;
            _configuration = configuration;
            _logger = loggerFactory.CreateLogger<SetupController>();
            // Builds the content path next to the running assembly, e.g.
            // ...\bin\Release\net8.0\Content\Setup.
            string path = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "Content", "Setup");
            // When running from the Debug output of the project tree, points at the source
            // Content\Setup instead so edits show up without a rebuild.
            if (path.EndsWith(@"\src\QvdRegistryService\bin\Debug\net8.0\Content\Setup"))
            {
                // Removes the "bin\Debug\net8.0\" segment in place:
                // ...\src\QvdRegistryService\bin\Debug\net8.0\Content\Setup becomes
                // ...\src\QvdRegistryService\Content\Setup, because the start index is the full
                // length minus the "bin\...\Content\Setup" tail and the count is only the
                // "bin\Debug\net8.0\" part.
                path = path.Remove(path.Length - @"bin\Debug\net8.0\Content\Setup".Length, @"bin\Debug\net8.0\".Length);
            }
            if (Directory.Exists(path))
            {
                _contentFiles = Directory.GetFiles(path);
            }
        }

        [HttpGet("ui/{page}")]
        [ProducesResponseType(200)]
        public async Task<ActionResult> GetPage(string page)
        {
            // An empty page name is rejected with 404 before any authorization call is made.
            if (string.IsNullOrEmpty(page))
            {
                return NotFound();
            }
            // Unlike the POST actions, the console pages and ReadSetup also require the request
            // itself to arrive over HTTPS.
            if (!Request.IsHttps || !await IsAuthorized())
            {
                return StatusCode((int)HttpStatusCode.Forbidden);
            }

            foreach (string file in _contentFiles)
            {
                // Matching is on the bare file name and is case-sensitive, so "Index.html" does
                // not find "index.html"; a request cannot reach paths outside the captured list.
                if (Path.GetFileName(file) == page)
                {
                    // The extension picks the content type; a matching file with any other
                    // extension is answered as if absent.
                    switch(Path.GetExtension(file))
                    {
                        case ".html":
                            return PhysicalFile(file, "text/html");
                        case ".js":
                            return PhysicalFile(file, "application/javascript");
                        case ".css":
                            return PhysicalFile(file, "text/css");
                        case ".ttf":
                            return PhysicalFile(file, "application/octet-stream");
                        default:
                            return NotFound();
                    }
                }
            }
            return NotFound();
        }

        /// <summary>
        /// The section is read from the query string, e.g. GET .../setup?section=PG returns the
        /// stored PG settings wrapped in SetupResponse.Response.
        /// </summary>
        [HttpGet("setup")]
        [ProducesResponseType(200)]
        public async Task<ActionResult> ReadSetup(string section)
        {
            if (!Request.IsHttps || !await IsAuthorized())
            {
                return StatusCode((int)HttpStatusCode.Forbidden);
            }

            ISetupResponse response = null;

            try
            {
                // A missing section throws here, which the catch below turns into a FailResponse
                // rather than an HTTP error.
                section = section.ToLowerInvariant();

                switch (section)
                {
                    case "obrefen":
                        // The returned models include stored passwords in plain form; see
                        // GetPGModel for the decryption step.
                        response = new SetupResponse<OBREFENConfigurationModel>(await GetOBREFENModel()) { Result = true, ResultMessage = string.Empty };
                        break;
                    case "pg":
                        response = new SetupResponse<PGConfigurationModel>(await GetPGModel()) { Result = true, ResultMessage = string.Empty };
                        break;
                    case "qrs":
                        response = new SetupResponse<QRSConfigurationModel>(await GetQRSModel()) { Result = true, ResultMessage = string.Empty };
                        break;
                    default:
                        response = new FailResponse() { ResultMessage = $"The requested section: {section} is not known" };
                        break;
                }
            }
            catch (Exception ex)
            {
                response = new FailResponse() { ResultMessage = $"Failed to read values from the server: {ex.Message}" };
            }
            return Json(response);
        }

        [HttpPost("obrefen_setup")]
        [ProducesResponseType(200)]
        public async Task<ActionResult> DoOBREFENSetup([FromBody] OBREFENConfigurationModel body)
        {
            if (!await IsAuthorized())
            {
                return StatusCode((int)HttpStatusCode.Forbidden);
            }

            ISetupResponse response = null;

            try
            {
                // The connection is verified with the submitted values first, so nothing is saved
                // when the test returns false or throws.
                if (!await _obrefenConnectionService.TestServer(body.Server, body.User, body.Password, body.CertPath, body.AuthModeDisable))
                {
                    throw new Exception("Test failed for the provided OBREFEN Server information");
                }

                var task = _obrefenConnectionService.SetServer(body.Server, body.User, body.Password, body.CertPath, body.AuthModeDisable);
                await task;
                response = new SimpleResponse() { Result = task.IsCompletedSuccessfully, ResultMessage = task.IsCompletedSuccessfully ? "OBREFEN Server information successfully saved" : "Failed to save OBREFEN Server information" };
            }
            catch (Exception ex)
            {
                response = new FailResponse() { ResultMessage = string.Format("Failed to save OBREFEN Server information: {0}", ex.Message) };
            }
            return Json(response);
        }

        [HttpPost("obrefen_jwt")]
        [ProducesResponseType(200)]
        public async Task<ActionResult> DoQDCJWT([FromBody] QDCJWTModel body)
        {
            if (!await IsAuthorized())
            {
                return StatusCode((int)HttpStatusCode.Forbidden);
            }

            ISetupResponse response = null;

            try
            {
                // Reads the "Server" configuration section; Validate throws on a bad section,
                // which ends the action with a FailResponse before any token is made.
                IServerConfiguration serverConfiguration = _configuration.CreateOrDefault<ServerConfiguration>("Server", null);
                serverConfiguration.Validate();
                // The token is signed RS256 with the private key file of this service's TLS server
                // certificate; the virtual proxy below is given the matching certificate so it can
                // verify the signature.
                var tokenTranslator = new JwtTokenTranslator("RS256", System.IO.File.ReadAllText(serverConfiguration.Tls.ServerCertificate.PrivateKeyPath));
                // The "name" and "directory" claim keys must match JwtAttributeUserId and
                // JwtAttributeUserDirectory in the proxy request, which is how the proxy maps the
                // token to a user.
                var jwt = tokenTranslator.CreateToken(
                    new Dictionary<string, dynamic>()
                    {
                        { "name", body.User},
                        { "directory", body.Directory},
                    },
                    null
                );

                ContentDisposition cd = new ContentDisposition
                {
                    FileName = "obrefen.jwt",
                    Inline = false,
                    CreationDate = DateTime.Now
                };

                ContentType ct = new ContentType()
                {

                    MediaType = MediaTypeNames.Application.Octet
                };
                // These headers mark the reply as a downloadable obrefen.jwt attachment, while the
                // body is still written through Json below.
                Response.Headers.Add(HeaderNames.ContentDisposition, cd.ToString());
                Response.Headers.Add(HeaderNames.ContentType, ct.ToString());

                var tags = await _qrsClient.GetTags();
                // Tag lookup ignores case; a tag is created only when none matches, so repeated
                // calls reuse the same tag.
                var targetTag = tags.FirstOrDefault(t => string.Compare(t.Name, body.Tag, StringComparison.InvariantCultureIgnoreCase) == 0);
                targetTag ??= await _qrsClient.CreateTag(body.Tag);

                var serviceNodeResponse = await _qrsClient.GetServiceNodeConfiguration();
                // Single throws when zero or several nodes are flagged central, and that exception
                // ends the action with a FailResponse.
                var central = serviceNodeResponse.Single(node => node.IsCentral);

                // The proxy routes to the central node only and carries the tag so the setup's QRS
                // objects can be found together.
                var request = new VirtualProxyRequest()
                {
                    SchemaPath = "VirtualProxyConfig",
                    Prefix = body.Prefix,
                    Description = body.Description,
                    SessionCookieHeaderName = body.Cookie,
                    SessionInactivityTimeout = body.Timeout,
                    AuthenticationMethod = 4, // JWT
                    JwtAttributeUserDirectory = "directory",
                    JwtAttributeUserId = "name",
                    JwtPublicKeyCertificate = System.IO.File.ReadAllText(serverConfiguration.Tls.ServerCertificate.Path),
                    LoadBalancingServerNodes = [new LoadBalancingServerNode() { Id = central.Id }],
                    Tags = [targetTag]
                };

                // The JWT was already created above but is returned only if the proxy is created;
                // a QRS failure here discards it.
                var proxyResponse = await _qrsClient.CreateVirtualProxy(request);
                response = new JWTResponse() { Result = true, ResultMessage = "OBREFEN JWT successfully generated", JWT = jwt, VirtualProxyId = proxyResponse.Id };
            }
            catch (Exception ex)
            {
                response = new FailResponse() { ResultMessage = "Failed to generate OBREFEN JWT: " + ex.Message };
            }
            return Json(response);
        }
        [HttpPost("obrefen_jwt_secure")]
        [ProducesResponseType(200)]
        public async Task<ActionResult> DoQDCJWTSecurity([FromBody] QDCJWTModel body)
        {
            if (!await IsAuthorized())
            {
                return StatusCode((int)HttpStatusCode.Forbidden);
            }

            ISetupResponse response = null;

            try
            {
                // QRS user lookup key in the form "userdirectory=<Directory>;userid=<User>", e.g.
                // directory "EXT" and user "svc" give "userdirectory=EXT;userid=svc".
                var userName = "userdirectory=" + body.Directory + ";userid=" + body.User;
                var tags = await _qrsClient.GetTags();
                // Unlike DoQDCJWT this does not create the tag: it must already exist exactly
                // once, otherwise Single throws and a FailResponse is returned.
                var targetTag = tags.Single(t => string.Compare(t.Name, body.Tag, StringComparison.InvariantCultureIgnoreCase) == 0);
                var getUserResponse = await _qrsClient.GetUser(userName);
                // The proxy user must already exist exactly once in QRS, which normally follows a
                // first sign-in through the JWT virtual proxy.
                var proxyUser = getUserResponse.Single();

                // The role and tag are applied before the rule is created, so they stay in place
                // if rule creation later fails.
                proxyUser = await _qrsClient.GrantUserRole(proxyUser, "AuditAdmin");
                proxyUser = await _qrsClient.TagUser(proxyUser, targetTag);

                // The rule grants read access on data connections and apps to every user of the
                // given directory, in both hub and QMC contexts.
                var request = new SecurityRuleRequest()
                {
                    Category = "Security",
                    Name = $"{body.Description} Security Rule",
                    Rule = $"(user.directory=\"{body.Directory}\")",
                    ResourceFilter = "DataConnection_*, App_*",
                    Actions = SecurityActions.Read,
                    Comment = $"{body.Directory} requires read access to Applications and Data Connections",
                    RuleContext = SecurityRuleContext.HubAndQMC,
                    Tags = [targetTag]
                };

                var securityRuleSuccess = await _qrsClient.CreateSecurityRule(request);
                if (securityRuleSuccess)
                { 
                    response = new SimpleResponse() { Result = true, ResultMessage = "Successfully updated OBREFEN-QSE security settings" };
                }
                else
                {
                    response = new FailResponse() { ResultMessage = "Failed to create security rule" };
                }
            }
            catch (Exception ex)
            {
                response = new FailResponse() { ResultMessage = "Failed to update OBREFEN-QSE security settings: " + ex.Message };
            }
            return Json(response);
        }
        [HttpPost("obrefen_jwt_validate")]
        [ProducesResponseType(200)]
        public async Task<ActionResult> DoQDCJWTValidation([FromBody] QDCJWTModel body)
        {
            if (!await IsAuthorized())
            {
                return StatusCode((int)HttpStatusCode.Forbidden);
            }
            ISetupResponse response = null;
            try
            {
                // Builds a 16-character cross-site key from the 36 upper-case letters and digits,
                // each chosen with the cryptographic RandomNumberGenerator; the alphabet has no
                // spaces, so Trim never shortens it.
                string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
                int length = 16;
                string xrfKey = new string(Enumerable.Repeat(chars, length).Select(s => s[RandomNumberGenerator.GetInt32(s.Length)]).ToArray()).Trim();

                // The client offers TLS 1.2 only, decompresses gzip or deflate bodies and follows
                // redirects, so a login redirect from the proxy is followed automatically.
                var handler = new HttpClientHandler()
                {
                    ClientCertificateOptions = ClientCertificateOption.Manual,
                    SslProtocols = SslProtocols.Tls12,
                    AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                    AllowAutoRedirect = true
                };

                string proxyUrl = $"https://{Request.Host.Host}/{body.Prefix}/";
                if (body.Port != null && body.Port != string.Empty)
                {
                    proxyUrl = $"https://{Request.Host.Host}:{body.Port}/{body.Prefix}/";
                }
                var virtualProxyClient = new HttpClient(handler)
                {
                    BaseAddress = new UriBuilder(proxyUrl).Uri
                };
                _logger.LogDebug("SetupController::DoQDCJWTValidation GET from: " + proxyUrl);
                // The random key travels both in this header and in the query string below, and
                // the JWT under test is sent as a bearer token.
                virtualProxyClient.AddHeaders(
                    new Dictionary<string, string>
                    {
                        {"X-Garvovex-XrfKey", xrfKey},
                        {"Authorization", "Bearer " + body.JWT },
                        {"Cache-Control", "no-cache"},
                        {"Accept-Charset", "utf-8"},
                        {"Connection", "close"},
                        {"Accept", "*/*"},
                    }
                );

                // Produces a relative "hub" URI carrying the key as the "xrefkey" parameter,
                // resolved against the proxy base address.
                var endpoint = QueryHelper.CreateUri("hub", new Dictionary<string, string> { { "xrefkey", xrfKey } });
                _logger.LogDebug($"SetupController::DoQDCJWTValidation GET: " + endpoint);
                var result = await virtualProxyClient.GetAsync(endpoint);
                // A 401 gets exactly one retry, aimed at the URI of the last request made after
                // redirects, since the first attempt may only have set up the proxy session.
                if (result.StatusCode == HttpStatusCode.Unauthorized)
                {
                    result = await virtualProxyClient.GetAsync(result.RequestMessage.RequestUri);
                }

                // Any non-success status after the optional retry counts as a failed validation
                // and is reported with its status code and reason phrase.
                if (!result.IsSuccessStatusCode)
                {
                    throw new Exception($"Validation attempt returned HTTP Status: {result.StatusCode} with Response: {result.ReasonPhrase}");
                }
                response = new SimpleResponse() { Result = true, ResultMessage = "OBREFEN JWT successfully validated" };
            }
            catch (Exception ex)
            {
                _logger.LogError("SetupController.DoQDCJWTValidation::Failed to validate OBREFEN JWT " + ex.Message);
                response = new FailResponse() { ResultMessage = "Failed to validate OBREFEN JWT: " + ex.Message };
            }
            return Json(response);
        }
        [HttpPost("pg_setup")]
        [ProducesResponseType(200)]
        public async Task<ActionResult> DoPGSetup([FromBody] PGConfigurationModel body)
        {
            if (!await IsAuthorized())
            {
                return StatusCode((int)HttpStatusCode.Forbidden);
            }

            ISetupResponse response = null;

            try
            {
                // One configuration object is built and reused, so the tested values are exactly
                // the ones saved.
                var configuration = ToDataConfiguration(body);
                if (!await _dataConnectionService.TestConfiguration(configuration))
                {
                    throw new Exception("Test failed for the provided PG Server information");
                }

                var success = await _dataConnectionService.SaveConfiguration(configuration);
                response = new SimpleResponse() { Result = success, ResultMessage = success ? "PG Server information successfully saved" : "Failed to save PG Server information" };
            }
            catch (Exception ex)
            {
                response = new FailResponse() { ResultMessage = string.Format("Failed to save PG Server information: {0}", ex.Message) };
            }
            return Json(response);
        }

        [HttpPost("qrs_setup")]
        [ProducesResponseType(200)]
        public async Task<ActionResult> DoQRSSetup([FromBody] QRSConfigurationModel body)
        {
            if (!await IsAuthorized())
            {
                return StatusCode((int)HttpStatusCode.Forbidden);
            }

            ISetupResponse response = null;

            try
            {
                // The configuration is converted twice, but both conversions copy only the Url, so
                // test and save see the same value.
                if (!await _qrsConnectionService.TestConfiguration(ToQrsConfiguration(body)))
                {
                    throw new Exception("Test failed for the provided QRS information");
                }

                var success = await _qrsConnectionService.SaveConfiguration(ToQrsConfiguration(body));
                response = new SimpleResponse() { Result = success, ResultMessage = success ? "QRS information successfully saved" : "Failed to save QRS information" };
            }
            catch (Exception ex)
            {
                response = new FailResponse() { ResultMessage = string.Format("Failed to save QRS information: {0}", ex.Message) };
            }
            return Json(response);
        }

        [HttpPost("obrefen_test")]
        [ProducesResponseType(200)]
        public async Task<ActionResult> TestOBREFENSetup([FromBody] OBREFENConfigurationModel body)
        {
            if (!await IsAuthorized())
            {
                return StatusCode((int)HttpStatusCode.Forbidden);
            }

            ISetupResponse response = null;

            try
            {
                // The test-only actions never save; a false result and a thrown exception both
                // come back as Result false, with different messages.
                response = new SimpleResponse() { Result = await _obrefenConnectionService.TestServer(body.Server, body.User, body.Password, body.CertPath, body.AuthModeDisable) };
                response.ResultMessage = response.Result ? "OBREFEN Server information successfully tested" : "Test failed for the provided OBREFEN Server information";
            }
            catch (Exception ex)
            {
                response = new FailResponse() { ResultMessage = string.Format("Failed to test provided OBREFEN Server information: {0}", ex.Message) };
            }
            return Json(response);
        }

        [HttpPost("pg_test")]
        [ProducesResponseType(200)]
        public async Task<ActionResult> TestPGSetup([FromBody] PGConfigurationModel body)
        {
            if (!await IsAuthorized())
            {
                return StatusCode((int)HttpStatusCode.Forbidden);
            }

            ISetupResponse response = null;

            try
            {
                response = new SimpleResponse() { Result = await _dataConnectionService.TestConfiguration(ToDataConfiguration(body)) };
                response.ResultMessage = response.Result ? "PG Server information successfully tested" : "Test failed for the provided PG Server information";
            }
            catch (Exception ex)
            {
                response = new FailResponse() { ResultMessage = string.Format("Failed to test provided PG Server information: {0}", ex.Message) };
            }
            return Json(response);
        }

        [HttpPost("qrs_test")]
        [ProducesResponseType(200)]
        public async Task<ActionResult> TestQRSSetup([FromBody] QRSConfigurationModel body)
        {
            if (!await IsAuthorized())
            {
                return StatusCode((int)HttpStatusCode.Forbidden);
            }

            ISetupResponse response = null;

            try
            {
                response = new SimpleResponse() { Result = await _qrsConnectionService.TestConfiguration(ToQrsConfiguration(body)) };
                response.ResultMessage = response.Result ? "QRS information successfully tested" : "Test failed for the provided QRS information";
            }
            catch (Exception ex)
            {
                response = new FailResponse() { ResultMessage = string.Format("Failed to test provided QRS information: {0}", ex.Message) };
            }
            return Json(response);
        }

        private async Task<OBREFENConfigurationModel> GetOBREFENModel()
        {
            var configuration = await _obrefenConnectionService.GetConnectionConfiguration();
            return new OBREFENConfigurationModel()
            {
                Server = configuration.Server?.AbsoluteUri,
                User = configuration.UserName,
                Password = configuration.Password,
                CertPath = configuration.CertPath,
                AuthModeDisable = configuration.AuthModeDisable
            };
        }

        private async Task<PGConfigurationModel> GetPGModel()
        {
            var configuration = await _dataConnectionService.GetConnectionConfiguration();
            return new PGConfigurationModel()
            {
                Server = configuration.Host,
                Port = (uint)configuration.Port.GetValueOrDefault(),
                User = configuration.Username,
                Database = configuration.Database,
                Password = configuration.Password.Decrypt(DataProtectionScope.LocalMachine)
            };
        }

        private async Task<QRSConfigurationModel> GetQRSModel()
        {
            var configuration = await _qrsConnectionService.GetConfiguration();
            return new QRSConfigurationModel()
            {
                Server = configuration.Url
            };
        }

        /// <summary>
        /// Maps the console's PG model onto the data-access configuration; the password is passed
        /// on exactly as submitted.
        /// </summary>
        private GaltaRen.DataAccess.DataConfiguration ToDataConfiguration(PGConfigurationModel model)
        {
            return new DataAccess.DataConfiguration()
            {
                Host = model.Server,
                Port = (int)model.Port,
                Username = model.User,
                Password = model.Password,
                Database = model.Database
            };
        }

        private Sense.IQrsConfiguration ToQrsConfiguration(QRSConfigurationModel model)
        {
            return new Sense.QrsConfiguration()
            {
                Url = model.Server
            };
        }

        /// <summary>
        /// Grants access only when the user header is present, the first value names a QRS user
        /// that is neither inactive nor blacklisted, and that user holds RootAdmin, compared
        /// without regard to case.
        /// </summary>
        private async Task<bool> IsAuthorized()
        {
            var user = new Microsoft.Extensions.Primitives.StringValues();
            var success = false;

            try
            {
                success = HttpContext.Request.Headers.TryGetValue("x-garvovex-user", out user);
                if (!success) // No user name provided
                {
                    _logger.LogError($"SetupController.IsAuthorized:: current user is not authorized");
                    return false;
                }

                // Only the first header value is looked up, and only the first user returned is
                // checked.
                var users = await _qrsClient.GetUser(user[0]);
                var currentUser = users.FirstOrDefault();

                if ((currentUser == null) || currentUser.Inactive || currentUser.Blacklisted) // Bad, unknown, or disabled account
                {
                    _logger.LogError($"SetupController.IsAuthorized:: current user is not authorized");
                    return false;
                }

                success = currentUser.Roles.Any(r => string.Compare(r, "RootAdmin", StringComparison.InvariantCultureIgnoreCase) == 0);
                if (!success) // Account lacks the RootAdmin role
                {
                    _logger.LogError($"SetupController.IsAuthorized:: current user is not authorized");
                    return false;
                }
                return success;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Unexpected exception while determining user authorization using x-garvovex-user({0})", user.ToString());
                return false;
            }
        }

        public class OBREFENConfigurationModel
        {
            public string Server { get; set; }
            public string User { get; set; }
            public string Password { get; set; }
            public string CertPath { get; set; }
            public bool AuthModeDisable { get; set; }
        }

        /// <summary>
        /// Shared by the three JWT actions, each reading a subset: DoQDCJWT uses the proxy fields
        /// and Tag, DoQDCJWTSecurity uses User, Directory, Description and Tag, and
        /// DoQDCJWTValidation uses Prefix, Port and JWT.
        /// </summary>
        public class QDCJWTModel
        {
            public string User { get; set; }
            public string Directory { get; set; }
            public string Prefix { get; set; }
            public string Description { get; set; }
            public int Timeout { get; set; }
            public string Cookie { get; set; }
            public string Tag { get; set; }
            public string JWT { get; set; }
            /// <summary>
            /// Kept as a string so that null or empty means the default HTTPS port when building
            /// the validation URL.
            /// </summary>
            public string Port { get; set; }
        }

        public class PGConfigurationModel
        {
            public string Server { get; set; }
            public uint Port { get; set; }
            public string User { get; set; }
            public string Password { get; set; }
            public string Database { get; set; }
        }

        public class QRSConfigurationModel
        {
            public string Server { get; set; }
        }

        /// <summary>
        /// Common JSON shape for every action reply: Result tells success, ResultMessage gives text
        /// to show in the console.
        /// </summary>
        public interface ISetupResponse
        {
            public bool Result { get; set; }
            public string ResultMessage { get; set; }
        }
        /// <summary>
        /// Carries a section's stored settings back to ReadSetup callers in Response beside the
        /// status fields.
        /// </summary>
        public class SetupResponse<T> : ISetupResponse
        {
            public SetupResponse(T t)
            {
                Response = t;
            }
            public bool Result { get; set; }
            public string ResultMessage { get; set; }
            public T Response { get; set; }
        }

        public class SimpleResponse : ISetupResponse
        {
            public bool Result { get; set; }
            public string ResultMessage { get; set; }
        }

        /// <summary>
        /// Starts with Result false, so callers only need to set ResultMessage to report an error.
        /// </summary>
        public class FailResponse : SimpleResponse
        {
            public FailResponse()
            {
                Result = false;
            }
        }
        /// <summary>
        /// Adds the signed token and the new virtual proxy's id, which DoQDCJWT returns only after
        /// both steps succeed.
        /// </summary>
        public class JWTResponse : SimpleResponse
        {
            public string JWT { get; set; }
            public Guid VirtualProxyId { get; set; }
        }
    }

}
