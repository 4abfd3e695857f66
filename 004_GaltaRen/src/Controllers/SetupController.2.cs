/*
 * Serves a static setup UI and JSON endpoints that read, test and save connection settings for
 * OBREFEN, PG and QRS. It also has endpoints that issue a signed JWT, create a QRS virtual proxy
 * and security rule for it, and check that the token authenticates through that proxy. Every
 * endpoint except ReadSetup is gated by IsAuthorized, which looks up the caller named in a request
 * header through the QRS client and requires an active, non-blacklisted RootAdmin. ReadSetup uses
 * that check only to decide whether to reveal sensitive fields. The JSON endpoints catch
 * exceptions and report them as a FailResponse message with HTTP 200, so callers must inspect
 * Result rather than the status code.
 */
namespace GaltaRen.Controllers
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Net.Mime;
    using System.Reflection;
    using System.Security.Cryptography;
    using System.Threading.Tasks;
    using global::GaltaRen.DataAccess;
    using global::GaltaRen.Extensions;
    using global::GaltaRen.ObrefenProxy;
    using global::GaltaRen.Sense;
    using global::GaltaRen.Sense.Model;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.Logging;
    using Microsoft.Extensions.Primitives;
    using Garvovex.ServiceUtils.Configuration;
    using Garvovex.ServiceUtils.Http;
    using Garvovex.ServiceUtils.Http.Extensions;
    using Garvovex.ServiceUtils.Security.Jwt;

    /// <summary>
    /// Administration API entry point.
    /// </summary>
    [ApiVersion("1.0")]
    [Route("v{version:apiVersion}/[controller]")]
    public class SetupController : Controller
    {
        private readonly IObrefenConnectionService _obrefenConnectionService;
        private readonly IDataConnectionService _dataConnectionService;
        private readonly IQrsConnectionService _qrsConnectionService;
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Used both for the caller lookup in IsAuthorized and for the tag, user, proxy and rule
        /// operations of the JWT endpoints.
        /// </summary>
        private readonly IQrsRestClient _qrsClient;
        private readonly ILogger _logger;
        /// <summary>
        /// Full paths of the setup UI files, listed once in the constructor; it is assigned only
        /// when the Content/Setup folder exists.
        /// </summary>
        private readonly string[] _contentFiles;

        public SetupController(IObrefenConnectionService obrefen, IDataConnectionService data, IQrsConnectionService qrs, IQrsRestClient qrsClient,
                               IConfiguration configuration, ILoggerFactory loggerFactory)
        {
            this._obrefenConnectionService = obrefen;
            this._dataConnectionService = data;
            this._qrsConnectionService = qrs;
            this._qrsClient = qrsClient;
            this._configuration = configuration;
            this._logger = loggerFactory.CreateLogger<SetupController>();

            // The UI files are looked for in Content/Setup beside the executing assembly.
            string contentPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Content", "Setup");

            // ASP.NET app location relative to Content is different in debug mode (started from VS) and release mode (started from docker-compose)
            if (contentPath.EndsWith(@"\src\QvdRegistryService\bin\Debug\netcoreapp2.1\Content\Setup"))
            {
                // The remove starts where the bin segment begins and drops only that segment, so
                // "...\src\X\bin\Debug\netcoreapp2.1\Content\Setup" becomes
                // "...\src\X\Content\Setup". Paths that lack this exact suffix are left unchanged.
                contentPath = contentPath.Remove(contentPath.Length - @"bin\Debug\netcoreapp2.1\Content\Setup".Length, @"bin\Debug\netcoreapp2.1\".Length);
            }

            if (Directory.Exists(contentPath))
            {
                // Only files directly in the folder are listed, not subfolders, so GetPage can
                // serve nothing nested.
                this._contentFiles = Directory.GetFiles(contentPath);
            }
        }

        /// <summary>
        /// Get Setup UI file
        /// </summary>
        /// <param name="page"></param>
        /// <returns></returns>
        [HttpGet("ui/{page}")]
        [ProducesResponseType(200)]
        public async Task<ActionResult> GetPage(string page)
        {
            // An empty page name gets a 404 before any authorization lookup is made.
            if (string.IsNullOrEmpty(page))
            {
                return this.NotFound();
            }

            if (!await this.IsAuthorized())
            {
                return this.StatusCode(403);
            }

            // The requested name is compared with each listed file name by exact, case-sensitive
            // equality, so "Index.html" does not match "index.html".
            foreach (string fileName in this._contentFiles)
            {
                if (Path.GetFileName(fileName) == page)
                {
                    // The content type comes from the extension; a matching file with any other
                    // extension still gets a 404.
                    switch (Path.GetExtension(fileName))
                    {
                        case ".html":
                            return this.PhysicalFile(fileName, "text/html");
                        case ".js":
                            return this.PhysicalFile(fileName, "application/javascript");
                        case ".css":
                            return this.PhysicalFile(fileName, "text/css");
                        case ".ttf":
                            return this.PhysicalFile(fileName, "application/octet-stream");
                        default:
                            return this.NotFound();

                    }
                }

            }

            // Also reached when no listed file has the requested name.
            return this.NotFound();
        }

        /// <summary>
        /// Get current setup configuration for a given section
        /// </summary>
        /// <param name="section"></param>
        /// <returns></returns>
        [HttpGet("setup")]
        [ProducesResponseType(200)]
        public async Task<ActionResult> ReadSetup(string section)
        {
            ISetupResponse response = null;
            try
            {
                // Lowercasing makes the section match case-insensitive, so "OBREFEN" and "obrefen"
                // both work. A null section throws here and comes back as a FailResponse.
                section = section.ToLowerInvariant();

                // Sensitive values need both an HTTPS request and an authorized caller. Because of
                // short-circuit evaluation, the QRS lookup in IsAuthorized runs only for HTTPS
                // requests. Other callers still get the non-sensitive fields.
                bool includeSensitiveInformation = this.Request.IsHttps && await this.IsAuthorized();

                // Each known section wraps its model in SetupResponse, whose Response property
                // carries the data. The message warns when sensitive fields were blanked.
                switch (section)
                {
                    case "obrefen":
                        response = new SetupResponse<OBREFENConfigurationModel>(await GetOBREFENModel(includeSensitiveInformation))
                        {
                            Result = true,
                            ResultMessage = includeSensitiveInformation ? string.Empty : "Values read from server do not include sensitive information!"
                        };

                        break;

                    case "pg":
                        response = new SetupResponse<PGConfigurationModel>(await GetPGModel(includeSensitiveInformation))
                        {
                            Result = true,
                            ResultMessage = includeSensitiveInformation ? string.Empty : "Values read from server do not include sensitive information!"
                        };
                        break;

                    case "qrs":
                        response = new SetupResponse<QRSConfigurationModel>(await GetQRSModel(includeSensitiveInformation))
                        {
                            Result = true,
                            ResultMessage = includeSensitiveInformation ? string.Empty : "Values read from server do not include sensitive information!"
                        };
                        break;

                    default:
                        // Unknown sections return a FailResponse naming the lowercased section.
                        response = new FailResponse() { ResultMessage = $"The requested section: {section} is not known" };
                        break;
                }
            }
            catch (Exception ex)
            {
                // Failures while reading configuration, including a decryption error in
                // GetPGModel, reach the client only as this message.
                response = new FailResponse() { ResultMessage = $"Failed to read values from the server: {ex.Message}" };
            }

            return this.Json(response);
        }

        /// <summary>
        /// Performs OBREFEN setup by recording server, user and password
        /// </summary>
        /// <param name="body"></param>
        /// <returns></returns>
        [HttpPost("obrefen_setup")]
        [ProducesResponseType(200)]
        public async Task<ActionResult> DoOBREFENSetup([FromBody]OBREFENConfigurationModel body)
        {
            if (!await this.IsAuthorized())
            {
                return this.StatusCode(403);
            }

            ISetupResponse response = null;
            try
            {
                // The settings are saved only after a live test with exactly the submitted values
                // passes; a failed test throws to the catch block with a fixed message.
                if (!await this._obrefenConnectionService.TestServer(body.Server, body.User, body.Password, body.CertPath, body.AuthModeDisable))
                {
                    throw new Exception("Test failed for the provided OBREFEN Server information");
                }

                var savedSuccessfully = this._obrefenConnectionService.SetServer(body.Server, body.User, body.Password, body.CertPath,
                                                                             body.AuthModeDisable);
                // Awaiting the save task rethrows any fault into the catch block, so a failed save
                // is reported through FailResponse.
                await savedSuccessfully;

                response = new SimpleResponse
                {
                    Result = savedSuccessfully.IsCompletedSuccessfully,
                    ResultMessage = savedSuccessfully.IsCompletedSuccessfully ? "OBREFEN Server information successfully saved" :
                                    "Failed to save OBREFEN Server information"
                };
            }
            catch (Exception ex)
            {
                response = new FailResponse
                {
                    ResultMessage = string.Format("Failed to save OBREFEN Server information: {0}", ex.Message)
                };
            }

            return this.Json(response);
        }

        /// <summary>
        /// Generates a JWT to be used for OBREFEN-QSE data exchange
        /// </summary>
        /// <param name="body"></param>
        /// <returns></returns>
        [HttpPost("obrefen_jwt")]
        [ProducesResponseType(200)]
        public async Task<ActionResult> DoQDCJWT([FromBody]QDCJWTModel body)
        {
            if (!await this.IsAuthorized())
            {
                return this.StatusCode(403);
            }

            ISetupResponse response = null;

            try
            {
                // generate a JWT to be used for authentication and authorization
                IServerConfiguration serverConfig =
                    this._configuration.CreateOrDefault<ServerConfiguration>("Server");
                serverConfig.Validate();
                // The token is signed with the private key read from the Server TLS certificate
                // configuration. The proxy below is given the certificate from the same
                // configuration for verification, so the two files must form a key pair or the
                // token will not validate.
                JwtTokenTranslator jwtTokenTranslator = new JwtTokenTranslator("RS256", System.IO.File.ReadAllText(serverConfig.Tls.ServerCertificate.PrivateKeyPath));

                // The claim keys "name" and "directory" must equal JwtAttributeUserId and
                // JwtAttributeUserDirectory on the proxy request, because the proxy reads the user
                // identity from them.
                var jwt = jwtTokenTranslator.CreateToken(new Dictionary<string, object>
                                                            {
                                                                {
                                                                    "name", body.User
                                                                },
                                                                {
                                                                    "directory", body.Directory
                                                                }
                                                            });

                var contentDisposition = new ContentDisposition
                {
                    FileName = "obrefen.jwt",
                    Inline = false,
                    CreationDate = DateTime.Now
                };

                var contentType = new ContentType
                {
                    MediaType = "application/octet-stream"
                };

                // Download headers naming obrefen.jwt are added to the response before the JSON
                // result is produced.
                this.Response.Headers.Add("Content-Disposition", value: contentDisposition.ToString());
                this.Response.Headers.Add("Content-Type", contentType.ToString());

                // The tag is matched by name ignoring case and is created only when absent, so
                // repeated calls reuse one tag. obrefen_jwt_secure later requires this tag to
                // exist.
                TagItem targetTag = (await this._qrsClient.GetTags()).FirstOrDefault(t => string.Compare(t.Name, body.Tag, StringComparison.InvariantCultureIgnoreCase) == 0);
                if (targetTag == null)
                {
                    targetTag = await this._qrsClient.CreateTag(body.Tag);
                }

                // find the central node for the virtual proxy
                ServiceNodeResponse node = (await this._qrsClient.GetServiceNodeConfiguration()).Single(n => n.IsCentral);

                // Create a virtual proxy
                VirtualProxyRequest request = new VirtualProxyRequest
                {
                    SchemaPath = "VirtualProxyConfig",
                    Prefix = body.Prefix,
                    Description = body.Description,
                    SessionCookieHeaderName = body.Cookie,
                    SessionInactivityTimeout = body.Timeout,
                    AuthenticationMethod = ProxyAuthenticationMethod.Jwt,
                    JwtAttributeUserDirectory = "directory",
                    JwtAttributeUserId = "name",
                    JwtPublicKeyCertificate = System.IO.File.ReadAllText(serverConfig.Tls.ServerCertificate.Path),
                    LoadBalancingServerNodes = new List<LoadBalancingServerNode>
                    {
                        new LoadBalancingServerNode()
                        {
                            // The only load-balancing node is the central one. The Single call
                            // above throws when no node or more than one node is central, and that
                            // exception lands in the catch block.
                            Id = node.Id
                        }
                    },
                    Tags = new List<TagItem>
                    {
                        targetTag
                    }
                };

                // The token was created before these QRS calls, so if any of them fails the client
                // gets only a FailResponse and never sees the token.
                var vProxyResponse = await this._qrsClient.CreateVirtualProxy(request);

                // The client receives the token together with the new proxy's Id, the only results
                // of the call.
                response = new JWTResponse()
                {
                    Result = true,
                    ResultMessage = "OBREFEN JWT successfully generated",
                    JWT = jwt,
                    VirtualProxyId = vProxyResponse.Id
                };
            }
            catch (Exception ex)
            {
                response = new FailResponse()
                {
                    ResultMessage = $"Failed to generate OBREFEN JWT: {ex.Message}"
                };
            }

            return this.Json(response);
        }

        /// <summary>
        /// Sets default owner to userdirectory access for DataConnection_* and App_*
        /// resources for better secure experience with JWTs
        /// </summary>
        /// <param name="body"></param>
        /// <returns></returns>
        [HttpPost("obrefen_jwt_secure")]
        [ProducesResponseType(200)]
        public async Task<ActionResult> DoQDCJWTSecurity([FromBody]QDCJWTModel body)
        {
            if (!await this.IsAuthorized())
            {
                return this.StatusCode(403);
            }

            ISetupResponse response = null;

            try
            {
                // The QRS user is addressed by directory and id, so Directory "DIR" and User
                // "jwtuser" give "userdirectory=DIR;userid=jwtuser".
                string userName = $"userdirectory={body.Directory};userid={body.User}";
                // add audit role for the user
                TagResponse tags = await this._qrsClient.GetTags();
                // Single needs exactly one tag with this name, ignoring case; obrefen_jwt makes
                // sure it exists. A missing tag throws to the catch block.
                TagItem targetTag = tags.Single(t => string.Compare(t.Name, body.Tag, StringComparison.InvariantCultureIgnoreCase) == 0);
                // The user must already exist in QRS and match exactly once; otherwise Single
                // throws.
                UserItem user = (await this._qrsClient.GetUser(userName)).Single();
                // Each call returns the updated user, which is passed on, so the tagging call
                // works on the user that already has the AuditAdmin role.
                user = await this._qrsClient.GrantUserRole(user, "AuditAdmin");
                user = await this._qrsClient.TagUser(user, targetTag);
                // create a security rule with tag for new jwt user to consume any DataConnection and App
                SecurityRuleRequest rule = new SecurityRuleRequest()
                {
                    Category = "Security",
                    Name = $"{body.Description} Security Rule",
                    Rule = $"(user.directory=\"{body.Directory}\")",
                    ResourceFilter = "DataConnection_*, App_*",
                    Actions = SecurityActions.Read,
                    Comment = $"{body.Directory} requires read access to Applications and Data Connections",
                    RuleContext = SecurityRuleContext.HubAndQMC,
                    Tags = new List<TagItem>
                    {
                        targetTag
                    }
                };

                // The rule gives Read on resources matching DataConnection_* and App_* to every
                // user in the given directory, in both hub and QMC contexts. If it is rejected,
                // the role and tag granted above stay in place.
                if (await this._qrsClient.CreateSecurityRule(rule))
                {
                    response = new SimpleResponse()
                    {
                        Result = true,
                        ResultMessage = "Successfully updated OBREFEN-QSE security settings"
                    };
                }
                else
                {
                    response = new FailResponse()
                    {
                        ResultMessage = "Failed to create security rule"
                    };
                }
            }
            catch (Exception ex)
            {
                response = new FailResponse()
                {
                    ResultMessage = $"Failed to update OBREFEN-QSE security settings: {ex.Message}"
                };
            }

            return this.Json(response);
        }

        /// <summary>
        /// Validates that provided JWT works for the virtual proxy authentication
        /// </summary>
        /// <param name="body"></param>
        /// <returns></returns>
        [HttpPost("obrefen_jwt_validate")]
        [ProducesResponseType(200)]
        public async Task<ActionResult> DoQDCJWTValidation([FromBody]QDCJWTModel body)
        {
            if (!await this.IsAuthorized())
            {
                return this.StatusCode(403);
            }

            ISetupResponse response = null;

            try
            {
                // validate that the generated jwt can be used
                string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
                // A fresh random key is built for each validation request from 16
                // cryptographically random bytes.
                var randomBytes = new byte[16];
                using (var rng = RandomNumberGenerator.Create())
                {
                    rng.GetBytes(randomBytes);
                }

                // Each byte picks a character by modulo 36, so a byte of 200 gives 200 % 36 = 20,
                // which is 'U'. The key is always 16 uppercase letters or digits.
                var finalString = new String(randomBytes
                .Select(b => chars[b % chars.Length]).ToArray()).Trim();

                // TLS 1.2 only, no client certificate, compressed responses accepted, and
                // redirects followed, which the retry below depends on.
                HttpClientHandler handler = new HttpClientHandler
                {
                    ClientCertificateOptions = ClientCertificateOption.Manual,
                    SslProtocols = System.Security.Authentication.SslProtocols.Tls12,
                    AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
                    AllowAutoRedirect = true,
                };

                string hostName = string.Concat("https://", this.Request.Host.Host, "/", body.Prefix, "/");
                if (body.Port != null && body.Port != "")
                {
                    hostName = string.Concat("https://", this.Request.Host.Host, ":", body.Port, "/", body.Prefix, "/");
                }

                var virtualProxyClient = new HttpClient(handler)
                {
                    BaseAddress = new UriBuilder(hostName).Uri,
                };

                this._logger.LogDebug($"SetupController::DoQDCJWTValidation GET from: {hostName}");

                // The JWT goes in as a Bearer token beside the random key header; Connection close
                // keeps this one-off client from reusing the connection.
                virtualProxyClient.AddHeaders(new Dictionary<string, string>
                                                {
                                                    { "X-Garvovex-XrfKey", finalString },
                                                    { "Authorization", $"Bearer {body.JWT}" },
                                                    { "Cache-Control", "no-cache" },
                                                    { "Accept-Charset", "utf-8" },
                                                    { "Connection", "close" },
                                                    { "Accept", "*/*" }
                                                });


                // The same random key is sent again in the query string under the xrefkey name.
                var apiUri = QueryHelper.CreateUri("hub",
                                                     new Dictionary<string, string>()
                                                    {
                                                        { "xrefkey", finalString },
                                                    });
                this._logger.LogDebug($"SetupController::DoQDCJWTValidation GET: {apiUri}");
                var responseMessage = await virtualProxyClient.GetAsync(apiUri);
                // A 401 can come back after redirects were followed, so the request is repeated
                // once against the final URI the first response came from; a second 401 is then
                // treated as a failure below.
                if (responseMessage.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    // Re-run with new path (includes re-direct)
                    responseMessage = await virtualProxyClient.GetAsync(responseMessage.RequestMessage.RequestUri);
                }

                // Any non-success status becomes an exception, so the client sees the status code
                // and reason phrase in the failure message.
                if (!responseMessage.IsSuccessStatusCode)
                {
                    throw new Exception($"Validation attempt returned HTTP Status: {responseMessage.StatusCode} with Response: {responseMessage.ReasonPhrase}");
                }

                response = new SimpleResponse
                {
                    Result = true,
                    ResultMessage = "OBREFEN JWT successfully validated"
                };
            }
            catch (Exception ex)
            {
                // Only this endpoint logs its failure in addition to returning it.
                this._logger.LogError("SetupController.DoQDCJWTValidation::Failed to validate OBREFEN JWT " + ex.Message);
                response = new FailResponse()
                {
                    ResultMessage = $"Failed to validate OBREFEN JWT: {ex.Message}"
                };
            }

            return this.Json(response);
        }


        /// <summary>
        /// Performs PG setup and recording PG connection configuration
        /// </summary>
        /// <param name="body"></param>
        /// <returns></returns>
        [HttpPost("pg_setup")]
        [ProducesResponseType(200)]
        public async Task<ActionResult> DoPGSetup([FromBody]PGConfigurationModel body)
        {
            if (!await this.IsAuthorized())
            {
                return this.StatusCode(403);
            }

            ISetupResponse response = null;
            try
            {
                // The request model is mapped once, and the same object is tested and then saved.
                DataConfiguration pgConfiguration = ToDataConfiguration(body);

                // Nothing is saved unless the live connection test succeeds.
                bool savedSuccessfully = await this._dataConnectionService.TestConfiguration(pgConfiguration);
                if (!savedSuccessfully)
                {
                    throw new Exception("Test failed for the provided PG Server information");
                }

                // The save result is reported directly; false gives Result false with HTTP 200
                // instead of an exception.
                savedSuccessfully = await this._dataConnectionService.SaveConfiguration(pgConfiguration);

                response = new SimpleResponse
                {
                    Result = savedSuccessfully,
                    ResultMessage = savedSuccessfully ? "PG Server information successfully saved" :
                                    "Failed to save PG Server information"
                };
            }
            catch (Exception ex)
            {
                response = new FailResponse
                {
                    ResultMessage = string.Format("Failed to save PG Server information: {0}", ex.Message)
                };
            }

            return this.Json(response);
        }

        /// <summary>
        /// Performs QRS setup and records QRS URL
        /// </summary>
        /// <param name="body"></param>
        /// <returns></returns>
        [HttpPost("qrs_setup")]
        [ProducesResponseType(200)]
        public async Task<ActionResult> DoQRSSetup([FromBody]QRSConfigurationModel body)
        {
            if (!await this.IsAuthorized())
            {
                return this.StatusCode(403);
            }

            ISetupResponse response = null;
            try
            {
                ToQrsConfiguration(body);
                // Test and save each map the model again; both use only the URL, so they see the
                // same value.
                bool savedSuccessfully = await this._qrsConnectionService.TestConfiguration(ToQrsConfiguration(body));

                if (!savedSuccessfully)
                {
                    throw new Exception("Test failed for the provided QRS information");
                }

                // Reached only after a successful test; a false result is reported as a failed
                // save.
                savedSuccessfully = await this._qrsConnectionService.SaveConfiguration(ToQrsConfiguration(body));

                response = new SimpleResponse
                {
                    Result = savedSuccessfully,
                    ResultMessage = savedSuccessfully ? "QRS information successfully saved" :
                                    "Failed to save QRS information"
                };
            }
            catch (Exception ex)
            {
                response = new FailResponse
                {
                    ResultMessage = string.Format("Failed to save QRS information: {0}", ex.Message)
                };
            }

            return this.Json(response);
        }

        /// <summary>
        /// Performs OBREFEN test using given ad-hoc model
        /// </summary>
        /// <param name="body"></param>
        /// <returns></returns>
        [HttpPost("obrefen_test")]
        [ProducesResponseType(200)]
        public async Task<ActionResult> TestOBREFENSetup([FromBody]OBREFENConfigurationModel body)
        {
            if (!await this.IsAuthorized())
            {
                return this.StatusCode(403);
            }

            ISetupResponse response = null;
            try
            {
                // Only tests the submitted values; nothing is stored, and no values from the saved
                // configuration are used.
                response = new SimpleResponse
                {
                    Result = await this._obrefenConnectionService.TestServer(body.Server, body.User, body.Password, body.CertPath, body.AuthModeDisable)
                };

                // The message follows the boolean test result; exceptions from the test take the
                // catch path instead.
                response.ResultMessage = response.Result ? "OBREFEN Server information successfully tested" :
                                         "Test failed for the provided OBREFEN Server information";
            }
            catch (Exception ex)
            {
                response = new FailResponse
                {
                    ResultMessage = string.Format("Failed to test provided OBREFEN Server information: {0}", ex.Message)
                };
            }

            return this.Json(response);
        }

        /// <summary>
        /// Performs PG test using given ad-hoc model
        /// </summary>
        /// <param name="body"></param>
        /// <returns></returns>
        [HttpPost("pg_test")]
        [ProducesResponseType(200)]
        public async Task<ActionResult> TestPGSetup([FromBody]PGConfigurationModel body)
        {
            if (!await this.IsAuthorized())
            {
                return this.StatusCode(403);
            }

            ISetupResponse response = null;
            try
            {
                // The submitted model is mapped with the same helper that DoPGSetup uses, so
                // testing here matches what a save would test.
                response = new SimpleResponse
                {
                    Result = await this._dataConnectionService.TestConfiguration(ToDataConfiguration(body))
                };

                response.ResultMessage = response.Result ? "PG Server information successfully tested" :
                                         "Test failed for the provided PG Server information";
            }
            catch (Exception ex)
            {
                response = new FailResponse
                {
                    ResultMessage = string.Format("Failed to test provided PG Server information: {0}", ex.Message)
                };
            }

            return this.Json(response);
        }

        /// <summary>
        /// Performs QRS test using given ad-hoc model
        /// </summary>
        /// <param name="body"></param>
        /// <returns></returns>
        [HttpPost("qrs_test")]
        [ProducesResponseType(200)]
        public async Task<ActionResult> TestQRSSetup([FromBody]QRSConfigurationModel body)
        {
            if (!await this.IsAuthorized())
            {
                return this.StatusCode(403);
            }

            ISetupResponse response = null;
            try
            {
                // Tests the submitted URL alone; nothing is stored.
                response = new SimpleResponse
                {
                    Result = await this._qrsConnectionService.TestConfiguration(ToQrsConfiguration(body))
                };

                response.ResultMessage = response.Result ? "QRS information successfully tested" :
                                         "Test failed for the provided QRS information";
            }
            catch (Exception ex)
            {
                response = new FailResponse
                {
                    ResultMessage = string.Format("Failed to test provided QRS information: {0}", ex.Message)
                };
            }

            return this.Json(response);
        }

        #region Private Helper Functions

        private async Task<OBREFENConfigurationModel> GetOBREFENModel(bool includeSensitive = false)
        {
            var obrefenConfig = await this._obrefenConnectionService.GetConnectionConfiguration();

            // Server is null when no server is set. User and Password are blanked unless sensitive
            // output is allowed, while CertPath and AuthModeDisable are always returned.
            return new OBREFENConfigurationModel
            {
                Server = obrefenConfig.Server?.AbsoluteUri,
                User = includeSensitive ? obrefenConfig.UserName : string.Empty,
                Password = includeSensitive ? obrefenConfig.Password : string.Empty,
                CertPath = obrefenConfig.CertPath,
                AuthModeDisable = obrefenConfig.AuthModeDisable,
            };
        }

        private async Task<PGConfigurationModel> GetPGModel(bool includeSensitive = false)
        {
            var pgConfig = await this._dataConnectionService.GetConnectionConfiguration();

            // A missing port is reported as 0. User, Database and Password are blanked unless
            // sensitive output is allowed. The stored password is decrypted with machine scope
            // only in that case, so the response carries plain text.
            return new PGConfigurationModel
            {
                Server = pgConfig.Host,
                Port = (uint)(pgConfig.Port == null ? 0 : pgConfig.Port),
                User = includeSensitive ? pgConfig.Username : string.Empty,
                Database = includeSensitive ? pgConfig.Database : string.Empty,
                Password = includeSensitive ? pgConfig.Password.Decrypt(DataProtectionScope.LocalMachine) : string.Empty,
            };
        }

        private async Task<QRSConfigurationModel> GetQRSModel(bool includeSensitive = false)
        {
            var config = await this._qrsConnectionService.GetConfiguration();

            // Only the URL is exposed, so includeSensitive makes no difference for this section.
            return new QRSConfigurationModel
            {
                Server = config.Url,
            };
        }

        private DataConfiguration ToDataConfiguration(PGConfigurationModel model)
        {
            // A straight field copy; the unsigned port is cast to int, and the password is passed
            // on as submitted.
            return new DataConfiguration
            {
                Host = model.Server,
                Port = (int)model.Port,
                Username = model.User,
                Password = model.Password,
                Database = model.Database
            };
        }

        private IQrsConfiguration ToQrsConfiguration(QRSConfigurationModel model)
        {
            return new QrsConfiguration
            {
                Url = model.Server,
            };
        }

        private async Task<bool> IsAuthorized()
        {
            // Declared outside the try so the catch block can still log the header value.
            StringValues userName = default;
            try
            {
                // A request without the user header is denied without calling QRS.
                if (!this.HttpContext.Request.Headers.TryGetValue("x-garvovex-user", out userName))
                {
                    this._logger.LogError("SetupController.IsAuthorized:: current user is not authorized");
                    return false;
                }

                // Only the first header value is used; GetUser returning no match leaves user
                // null.
                var user = (await this._qrsClient.GetUser(userName[0])).FirstOrDefault();
                // Missing, inactive and blacklisted users are all denied with the same log
                // message.
                if (user == null || user.Inactive || user.Blacklisted)
                {
                    this._logger.LogError("SetupController.IsAuthorized:: current user is not authorized");
                    return false;
                }

                // Only the RootAdmin role grants access, matched ignoring case; other roles are
                // not enough.
                var result = user.Roles.Any(r =>
                                            string.Compare(r, "RootAdmin", StringComparison.InvariantCultureIgnoreCase) == 0);
                if (!result)
                {
                    this._logger.LogError("SetupController.IsAuthorized:: current user is not authorized");
                }

                return result;
            }
            catch (Exception ex)
            {
                // Any failure during the lookup, such as a QRS call error, denies access instead
                // of propagating.
                this._logger.LogWarning(ex, "Unexpected exception while determining user authorization using x-garvovex-user({0})", userName.ToString());
                return false;
            }
        }

        #endregion

        #region Models

        /// <summary>
        /// OBREFEN Configuration Model
        /// </summary>
        public class OBREFENConfigurationModel
        {
            /// <summary>
            /// Obrefen Server URL
            /// </summary>
            public string Server { get; set; }

            /// <summary>
            /// OBREFEN username
            /// </summary>
            public string User { get; set; }

            /// <summary>
            /// OBREFEN Password
            /// </summary>
            public string Password { get; set; }

            /// <summary>
            /// OBREFEN cert path
            /// </summary>
            public string CertPath { get; set; }

            /// <summary>
            /// Disables all authorization operations for this session
            /// </summary>
            public bool AuthModeDisable { get; set; }
        }

        /// <summary>
        /// OBREFEN JWT signing Model
        /// </summary>
        public class QDCJWTModel
        {
            /// <summary>
            /// OBREFEN username
            /// </summary>
            public string User { get; set; }

            /// <summary>
            /// User directory
            /// </summary>
            public string Directory { get; set; }

            /// <summary>
            /// URL prefix
            /// </summary>
            public string Prefix { get; set; }

            /// <summary>
            /// Description of the virtual proxy
            /// </summary>
            public string Description { get; set; }

            /// <summary>
            /// Session inactivity timeout in minutes
            /// </summary>
            public int Timeout { get; set; }

            /// <summary>
            /// full-on cookie header
            /// </summary>
            public string Cookie { get; set; }

            /// <summary>
            /// Tag to apply to virtual proxy
            /// </summary>
            public string Tag { get; set; }

            /// <summary>
            /// the JWT
            /// </summary>
            public string JWT { get; set; }

            /// <summary>
            /// the port
            /// </summary>
            public string Port { get; set; }
        }
        /// <summary>
        /// PG Configuration Model
        /// </summary>
        public class PGConfigurationModel
        {
            /// <summary>
            /// PG server host
            /// </summary>
            public string Server { get; set; }

            /// <summary>
            /// Port
            /// </summary>
            public uint Port { get; set; }

            /// <summary>
            /// Username to access PG server
            /// </summary>
            public string User { get; set; }

            /// <summary>
            /// Password to access PG server
            /// </summary>
            public string Password { get; set; }

            /// <summary>
            /// PG database
            /// </summary>
            public string Database { get; set; }
        }

        /// <summary>
        /// QRS Configuration Model
        /// </summary>
        public class QRSConfigurationModel
        {
            /// <summary>
            /// QRS URL
            /// </summary>
            public string Server { get; set; }
        }

        /// <summary>
        /// Server response model
        /// </summary>
        public interface ISetupResponse
        {
            /// <summary>
            /// Result
            /// </summary>
            bool Result { get; set; }

            /// <summary>
            /// ResultMessage
            /// </summary>
            string ResultMessage { get; set; }
        }

        /// <summary>
        /// Server response model
        /// </summary>
        public class SetupResponse<T> : ISetupResponse
        {
            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="t"></param>
            public SetupResponse(T t)
            {
                // Only the payload is set here; callers set Result and ResultMessage through the
                // initializer.
                this.Response = t;
            }

            /// <inheritdoc />
            public bool Result { get; set; }

            /// <inheritdoc />
            public string ResultMessage { get; set; }

            /// <summary>
            /// Returned data
            /// </summary>
            public T Response { get; set; }
        }

        /// <summary>
        /// Implements a server response without additional information
        /// </summary>
        public class SimpleResponse : ISetupResponse
        {
            /// <inheritdoc />
            public bool Result { get; set; }

            /// <inheritdoc />
            public string ResultMessage { get; set; }
        }

        /// <summary>
        /// Implements a server response for errors
        /// </summary>
        public class FailResponse : SimpleResponse
        {
            /// <summary>
            /// Constructor
            /// </summary>
            public FailResponse()
            {
                // A FailResponse always starts as failed, so callers set only the message.
                this.Result = false;
            }
        }
        /// <summary>
        /// Implements a server response carrying a generated JWT
        /// </summary>
        public class JWTResponse : SimpleResponse
        {
            /// <summary>
            /// JWT string
            /// </summary>
            public string JWT { get; set; }

            /// <summary>
            /// VirtualProxyId
            /// </summary>
            public Guid VirtualProxyId { get; set; }
        }
        #endregion
    }
}
