/*
 * Relays GET calls under v1.0/obrefen/{path} to the OBREFEN server and adds the caller's identity
 * and connection scope to the query string. The user name comes from the x-garvovex-user header or
 * a configured override. Server URI, certificate path and session cookie come from
 * IObrefenConnectionService, and the install id and folder data-connection ids come from
 * IQrsRestClient. Each upstream attempt uses a new HttpClient with its own certificate check. A
 * 302 is taken as an expired session: the connection configuration is reset, fetched again and the
 * call repeated once. A 200 body is passed back with its content type, and any other status is
 * passed back by name.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using GaltaRen.ObrefenProxy;
using GaltaRen.Sense;
using Garvovex.ServiceUtils.Configuration;
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Web;

namespace GaltaRen.Controllers
{
    [ApiController]
    [ApiVersion("1.0")]
    [Route("v{version:apiVersion}/obrefen")]
    public class ObrefenReverseProxy : ControllerBase
    {
        private readonly IObrefenConnectionService _connectionService;
        private readonly IQrsRestClient _qrsClient;
        private readonly ILogger _logger;
        /// <summary>
        /// Optional values from the ObrefenReverseProxyOverwrites configuration section; any
        /// non-empty property replaces the value that would otherwise be derived per request.
        /// </summary>
        private readonly ObrefenReverseProxyOverwrites _overwrites;

        public ObrefenReverseProxy(IObrefenConnectionService connectionService, IQrsRestClient qrsClient, ILoggerFactory loggerFactory, IConfiguration configuration)
        {
            _connectionService = connectionService;
            _qrsClient = qrsClient;
            // The log category is IObrefenConnectionService, not this controller.
            _logger = loggerFactory.CreateLogger<IObrefenConnectionService>();
            _overwrites = configuration.CreateOrDefault<ObrefenReverseProxyOverwrites>(nameof(ObrefenReverseProxyOverwrites));
        }

        /// <summary>
        /// Communicate with OBREFEN via this reverse proxy endpoint.
        /// </summary>
        /// <param name="path">Target path on OBREFEN server</param>
        /// <returns>OBREFEN Response</returns>
        [HttpGet("{*path}")]
        public async Task<ActionResult> Forward(string path)
        {
            // Without the user header no upstream call is attempted and the caller gets 403.
            if (!HttpContext.Request.Headers.TryGetValue("x-garvovex-user", out var user))
            {
                _logger.LogError("Failed to extract user from x-garvovex-user header");
                return StatusCode((int)HttpStatusCode.Forbidden);
            }

            var config = await _connectionService.GetConnectionConfiguration();
            // A configuration without a server URI cannot be forwarded to, so this is treated as a
            // server-side failure.
            if (config.Server == null)
            {
                _logger.LogError("Failed to retrieve OBREFEN server configuration");
                return StatusCode((int)HttpStatusCode.InternalServerError);
            }

            Sense.Model.DataConnectionsResponse dataConn = null;
            // Only the first value of the header is used when no override is configured.
            string userName = string.IsNullOrEmpty(_overwrites?.UserName) ? user[0] : _overwrites.UserName;
            Sense.Model.ServiceNodeResponse centralNode;
            try
            {
                var nodeConfig = await _qrsClient.GetServiceNodeConfiguration();
                // SingleOrDefault throws if more than one node is central; that exception is
                // caught below and answered with 500.
                centralNode = nodeConfig.SingleOrDefault(node => node.IsCentral);
                if (centralNode == null)
                {
                    _logger.LogError("Failed to identify QSE central node");
                    return NotFound();
                }

                dataConn = await _qrsClient.GetDataConnections(userName);
                // A user with no data connections at all is refused with 403 before any upstream
                // call.
                if (dataConn == null || dataConn.Count == 0)
                {
                    _logger.LogError("Failed to retrieve data connections for user");
                    return StatusCode((int)HttpStatusCode.Forbidden);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to communicate with QRS", ex);
                return StatusCode((int)HttpStatusCode.InternalServerError);
            }

            // The caller's own query is kept, but Set replaces any qsInstallId, qsUserName or
            // connectionGUIDs the caller supplied.
            NameValueCollection query = HttpUtility.ParseQueryString(HttpContext.Request.QueryString.ToUriComponent());
            query.Set("qsInstallId", string.IsNullOrEmpty(_overwrites?.InstallId) ? centralNode.ServiceCluster.Id.ToString() : _overwrites.InstallId);
            query.Set("qsUserName", userName);
            // Only connections of type "folder" count; for example folder connections with ids A
            // and B plus one of another type give "A,B".
            query.Set("connectionGUIDs", string.IsNullOrEmpty(_overwrites?.DataConnections) ? string.Join(",", dataConn.Where(dc => dc.Type == "folder").Select(dc => dc.Id).ToArray()) : _overwrites.DataConnections);
            // The server's base path and the requested path are joined with exactly one slash:
            // base path "/api/" and path "/x" give "/api/x?..." followed by the encoded query.
            var newuri = new Uri(config.Server, $"{config.Server.AbsolutePath.TrimEnd('/')}/{path?.TrimStart('/')}?{query}");

            Func<Uri, string, Task<HttpResponseMessage>> obrefenCall = async (obrefenUri, authCookie) =>
            {
                _logger.LogInformation("Executing OBREFEN call: {0}", obrefenUri.ToString());
                // AllowAutoRedirect is off so a 302 reaches the retry switch below instead of
                // being followed.
                var handler = new HttpClientHandler()
                {
                    ServerCertificateCustomValidationCallback = (message, cert, chain, sslPolicyErrors) => {
                        // sslPolicyErrors is a flags value, so this branch and the next only match
                        // when that is the sole error; a name mismatch, alone or combined with
                        // chain errors, ends in false.
                        if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
                            return true;
                        else if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors)
                        {
                            // The chain is rebuilt with the configured certificate file as an
                            // extra store, with no revocation check and with an unknown root
                            // allowed.
                            X509Chain ch = new X509Chain();
                            ch.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                            ch.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                            ch.ChainPolicy.ExtraStore.Add(new X509Certificate2(config.CertPath));
                            bool isValid = ch.Build(cert); // can return false if the certificate is self-signed (eg: CN == Garvovex-Generated Root CA on Garvovex Cloud)
                            
                            X509Certificate2 rootCert = ch.ChainElements[ch.ChainElements.Count - 1].Certificate;
                            
                            // The custom chain only counts when its root is byte-for-byte the
                            // certificate loaded from config.CertPath.
                            isValid = isValid && rootCert.RawData.SequenceEqual((new X509Certificate2(config.CertPath)).RawData);

                            // The platform-built chain is also tried, so a certificate valid under
                            // the system store is accepted as well.
                            bool isSystemChainValid = chain.Build(cert);
                            return isValid || isSystemChainValid;
                        }
                        return false;
                    },
                    ClientCertificateOptions = ClientCertificateOption.Manual,
                    SslProtocols = SslProtocols.Tls12,
                    AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                    AllowAutoRedirect = false
                };
                using (var httpClient = new HttpClient(handler))
                {
                    httpClient.DefaultRequestHeaders.Add("Cookie", authCookie);

                    // GetAsync buffers the body by default, so the content can still be read after
                    // the client is disposed.
                    return await httpClient.GetAsync(obrefenUri);
                }
            };

            // With retryCount at 1 there are at most two upstream calls: the first 302 drops it to
            // 0 and retries, and a second 302 drops it to -1 and leaves the loop.
            int retryCount = 1;
            while (retryCount >= 0)
            {
                // Only the cookie changes between attempts; the URI built from the first
                // configuration is reused.
                var response = obrefenCall(newuri, config.Cookie).Result;
                switch (response.StatusCode)
                {
                    case HttpStatusCode.OK:
                        string responseBody = await response.Content.ReadAsStringAsync();
                        string contentType = response.Content.Headers.ContentType.ToString();
                        return Content(responseBody, contentType);
                    case HttpStatusCode.Found:
                        {
                            retryCount--;
                            if (retryCount >= 0)
                            {
                                _logger.LogWarning($"Call to OBREFEN server was re-directed,  assuming session has expired and trying again...");
                                // The reset and fetch give a new configuration, and its cookie is
                                // used for the next attempt.
                                _connectionService.ResetConnectionConfiguration();
                                config = await _connectionService.GetConnectionConfiguration();
                            }
                            break;
                        }
                    default:
                        _logger.LogError("Call to OBREFEN server failed with code: {0}", response.StatusCode);
                        // Statuses other than 200 and 302 are passed back with their own code and
                        // the enum name as the body.
                        return new ContentResult { Content = response.StatusCode.ToString(), ContentType = "application/json; charset=UTF-8", StatusCode = (int)response.StatusCode };
                }
            }

            // Reached only after two successive redirects.
            _logger.LogError($"Call to OBREFEN server failed");
            return StatusCode((int)HttpStatusCode.InternalServerError);
        }

        private class ObrefenReverseProxyOverwrites
        {
            public string InstallId { get; set; }
            public string DataConnections { get; set; }
            public string UserName { get; set; }
        }
    }
}
