using System;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using GaltaRen.ObrefenProxy;
using GaltaRen.Sense;
using Garvovex.ServiceUtils.Configuration;
using GaltaRen.Sense.Model;
using System.Net;
using System.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace GaltaRen.Controllers
{
    /// <summary>
    /// Represents reverse proxy implementation for OBREFEN, it proxies QRS and OBREFEN requests
    /// </summary>
    [ApiVersion("1.0")]
    [Route("v{version:apiVersion}/obrefen")]
    public class ObrefenReverseProxy : ControllerBase
    {
        private readonly IObrefenConnectionService _connectionService;
        private readonly IQrsRestClient _qrsClient;
        private readonly ILogger _logger;
        private readonly ObrefenReverseProxyOverwrites _overwrites;

        /// <summary>
        /// Initializes a new instance of class <see cref="ObrefenReverseProxy"/>.
        /// </summary>
        /// <param name="connectionService">instance of <see cref="IObrefenConnectionService"/>.</param>
        /// <param name="qrsClient">instance of <see cref="IQrsRestClient"/>.</param>
        /// <param name="loggerFactory">instance of <see cref="ILoggerFactory"/>.</param>
        /// <param name="configuration">instance of <see cref="IConfiguration"/>.</param>
        public ObrefenReverseProxy(IObrefenConnectionService connectionService, IQrsRestClient qrsClient, ILoggerFactory loggerFactory, IConfiguration configuration)
        {
            _connectionService = connectionService;
            _qrsClient = qrsClient;
            // The logger category is IObrefenConnectionService, not this controller.
            _logger = loggerFactory.CreateLogger<IObrefenConnectionService>();
            // With a null default, _overwrites may be null, which is why every use goes through ?.
            _overwrites = configuration.CreateOrDefault<ObrefenReverseProxyOverwrites>("ObrefenReverseProxyOverwrites", null);
        }

        /// <summary>
        /// Anything that comes here will be passed through to OBREFEN as long as user has access to data connections for OBREFEN
        /// </summary>
        /// <param name="path">path on the OBREFEN service to be called.</param>
        /// <returns><see cref="ActionResult"/>.</returns>
        [HttpGet("{*path}")]
        public async Task<ActionResult> Forward(string path)
        {
            // extracting the user, needed to retrieve the ticket from QRS
            if (!HttpContext.Request.Headers.TryGetValue("x-garvovex-user", out StringValues user))
            {
                this._logger.LogError("Failed to extract user from x-garvovex-user header");
                return Forbid();
            }

            var config = await _connectionService.GetConnectionConfiguration();

            // if server config is null we do not want to proceed 
            if (config.Server == null)
            {
                _logger.LogError("Failed to retrieve OBREFEN server configuration");
                return StatusCode(500);
            }

            DataConnectionsResponse connections = null;
            // A non-empty UserName overwrite wins over the header. Otherwise the first header
            // value is used.
            var userName = string.IsNullOrEmpty(_overwrites?.UserName) ? user[0] : _overwrites.UserName;
            ServiceNodeResponse centralNode;
            try
            {
                // we need to check that there are data connections for the user and that the service node is configured
                // allthough userName is used to retrieve data connections we also need OBREFEN install Id which can only be determned through call to QRS for service instances configuration

                // we need to find the service node that is central
                var serviceInstances = await _qrsClient.GetServiceNodeConfiguration();
                // SingleOrDefault throws if more than one node is central; the catch below turns
                // that into a 500.
                centralNode = serviceInstances.SingleOrDefault(node => node.IsCentral);

                // by guess if we can not find central node something is wrong
                if (centralNode == null)
                {
                    _logger.LogError("Failed to identify QSE central node");
                    return NotFound();
                }

                connections = await _qrsClient.GetDataConnections(userName);
                
                // we need data connections be not null and count qualifies to run at least 1 query. if the are zero (possibly null) user is not eligible to do OBREFEN search
                if (connections == null || connections.Count == 0)
                {
                    _logger.LogError("Failed to retrieve data connections for user");
                    return Forbid();
                }
            }
            catch (Exception e)
            {
                _logger.LogError("Failed to communicate with QRS", e);
                return StatusCode(500);
            }


            // we need queryparams to manage (and append) our 2 special values: connectionGUIDs and qsInstallId
            var queryParams = HttpUtility.ParseQueryString(HttpContext.Request.QueryString.ToUriComponent());
            // Set replaces any value the caller passed under the same key, so these three
            // parameters always come from this code or the overwrites.
            queryParams.Set("qsInstallId", string.IsNullOrEmpty(_overwrites?.InstallId) ? centralNode.ServiceCluster.Id.ToString() : _overwrites.InstallId);
            queryParams.Set("qsUserName", userName);
            // Only connections of type "folder" are sent, comma-joined. For example, folder ids a
            // and b give "a,b". If none are folders, the value is an empty string.
            queryParams.Set("connectionGUIDs", string.IsNullOrEmpty(_overwrites?.DataConnections) ? string.Join(",", connections.Where(dc => dc.Type == "folder").Select(dc => dc.Id).ToArray()) : _overwrites.DataConnections);

            // if we have reached this point we have everything we need to "call" OBREFEN
            var uri = new Uri(config.Server, config.Server.AbsolutePath.TrimEnd('/') + "/" + path + "?" + queryParams);

            // Each call gets its own handler and client. Disposing the client also disposes the
            // handler.
            async Task<HttpResponseMessage> obrefenCall(Uri obrefenUri, string authCookie)
            {
                _logger.LogInformation("Executing OBREFEN call: {0}", obrefenUri.ToString());
                
                var handler = new HttpClientHandler();
                handler.ServerCertificateCustomValidationCallback = (message, cert, chain, sslPolicyErrors) =>
                {
                    if (sslPolicyErrors == SslPolicyErrors.None)
                    {
                        return true; // Is valid
                    }

                    // If there are errors in the certificate chain, look at each error to determine the cause.
                    if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateChainErrors) != 0)
                    {
                        var certChain = new X509Chain();

                        certChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                        certChain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority; // Self-signed certificates
                        certChain.ChainPolicy.ExtraStore.Add(new X509Certificate2(config.CertPath));
                        // Builds a separate chain with the configured certificate in the extra
                        // store. Unknown roots are allowed and revocation is not checked.
                        bool isValid = certChain.Build(cert);

                        // The last chain element is the root the build ended on. It is compared
                        // byte-for-byte with the certificate at CertPath.
                        var rootCert = certChain.ChainElements[certChain.ChainElements.Count - 1].Certificate;

                        // Compare only digests to detect if self-signed certificate chain is valid
                        bool isSelfSigned = isValid && rootCert.RawData.SequenceEqual(new X509Certificate2(config.CertPath).RawData);

                        // Check for CA signed cert chains
                        bool builds = chain.Build(cert);
                        // The certificate is accepted if either the configured self-signed root
                        // matches or the platform-supplied chain builds.
                        var isCABuilt = isSelfSigned || builds;

                        return isCABuilt;
                    }

                    // In all other cases, return false.
                    return false;
                };
                handler.ClientCertificateOptions = ClientCertificateOption.Manual;
                // Only TLS 1.2 is offered to the OBREFEN server.
                handler.SslProtocols = System.Security.Authentication.SslProtocols.Tls12;
                handler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

                // we can safely assume that if this integration does not "work" auto redirect will be true at times since OBREFEN "talks" http but will happile auto-redirect to http
                handler.AllowAutoRedirect = false;
                using (var httpClient = new HttpClient(handler))
                {
                    // The session cookie from the connection configuration is what authenticates
                    // the request to OBREFEN.
                    httpClient.DefaultRequestHeaders.Add("Cookie", authCookie);

                    return await httpClient.GetAsync(obrefenUri);
                }
            }

            // how many times we retry in case where something failed (for example session has expired)
            var retryCount = 1;
            while (retryCount >= 0)
            {
                // Blocks on the local call rather than awaiting it. The cookie is read from config
                // on every pass, so after a refresh the retry sends the new cookie. The uri was
                // built once and is not rebuilt.
                var response = obrefenCall(uri, config.Cookie).Result;
                switch (response.StatusCode)
                {
                    case HttpStatusCode.OK:
                    {
                        // The body is read before the response is disposed, because disposing
                        // releases the content.
                        var responseBody = await response.Content.ReadAsStringAsync();

                        // extract the content type. KISS: just pass whatever value is in the header, we just pass along what we get from REST service..its likely to be application/json even if this controller does not produce one
                        // it is unlikley that OBREFEN decides to throw us a different content type
                        
                        var contentType = response.Content.Headers.ContentType.ToString();
                        response.Dispose();

                        return Content(responseBody, contentType);
                    }

                    // if OBREFEN server returns 302 FOUND we can safely assume that session has expired (since redirection from HTTPS to HTTPS can not happen due to it being the base uri)
                    // we will only retry once, in the case session has expired
                    case HttpStatusCode.Found:
                    {
                        response.Dispose();
                        // retryCount starts at 1. The first 302 drops it to 0 and triggers one
                        // retry. A second 302 drops it to -1, ends the loop and falls through to
                        // the 500 below.
                        if (--retryCount >= 0)
                        {
                            _logger.LogWarning("Call to OBREFEN server was re-directed,  assuming session has expired and trying again...");
                            // Reset comes before Get so that Get returns a freshly fetched
                            // configuration, and with it a new session cookie.
                            _connectionService.ResetConnectionConfiguration();
                            var newConfig = await _connectionService.GetConnectionConfiguration();
                            config = newConfig;
                        }
                        break;
                    }

                    default:
                        _logger.LogError("Call to OBREFEN server failed with code: {0}", response.StatusCode);
                        response.Dispose();
                        // Passes the upstream status code through, with its enum name as the body.
                        return new ContentResult { Content = response.StatusCode.ToString(), ContentType = "application/json; charset=UTF-8", StatusCode = (int)response.StatusCode };
                }
            }

            // if we reach this endpoint its basically due to redirection loop, something wrong with OBREFEN server or session is not expired but backend can not communicate with OBREFEN
            _logger.LogError("Call to OBREFEN server failed");

            // ifd we escape from the loop most likely we ended up in endless redirection loop due to expired session or OBREFEN failed
            return StatusCode(500);
        }

        /// <summary>
        /// Class definition that allows overwritting parameters that are being sent to OBREFEN endpoint through query string.
        /// For the most part this is not needed but you can manipulate values to re-direct for example different call to OBREFEN
        /// </summary>
        private class ObrefenReverseProxyOverwrites
        {
            /// <summary>
            /// Each property, when non-empty, replaces the value this controller would otherwise
            /// compute for the matching query parameter.
            /// </summary>
            public string InstallId { get; set; }
            public string DataConnections { get; set; }
            public string UserName { get; set; }
        }
    }
}
