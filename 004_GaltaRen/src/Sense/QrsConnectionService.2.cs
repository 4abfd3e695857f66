/*
 * Reads, saves and checks the connection settings for a QRS REST endpoint, all kept under the
 * "QRS" configuration section. Reading and testing each run on a task the code creates and starts
 * itself, which the caller then awaits. Saving takes only the URL from the given settings. The
 * test sends one GET request and reports success only when the endpoint's JSON reply names a build
 * version.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Garvovex.ServiceUtils.Services;
using Garvovex.ServiceUtils.Configuration;
using RestSharp.Portable;
using RestSharp.Portable.HttpClient;
using RestSharp.Portable.Serializers.Newtonsoft.Json;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace GaltaRen.Sense
{
    public class QrsConnectionService : IQrsConnectionService
    {
        /// <summary>
        /// One generated key value goes out under both of these names in each request: as a header
        /// and as a query parameter.
        /// </summary>
        private const string GarvovexSenseXrfHeader = "X-Garvovex-XrfKey";
        private const string GarvovexSenseXrfParameter = "XrfKey";

        private readonly IConfiguration _configuration;
        private readonly IConfigurationModifier _modifier;
        private readonly CertificatesProviderService _certificatesProviderService;
        private readonly Microsoft.Extensions.Logging.ILogger _logger;


        public QrsConnectionService(IConfiguration cfg, IConfigurationModifier mod, CertificatesProviderService cert, Microsoft.Extensions.Logging.ILoggerFactory factory)
        {
            _configuration = cfg;
            _modifier = mod;
            _certificatesProviderService = cert;
            _logger = factory.CreateLogger<IQrsConnectionService>();
        }


        public async Task<IQrsConfiguration> GetConfiguration()
        {
            var task = new Task<IQrsConfiguration>(() => _configuration.CreateOrDefault<QrsConfiguration>("QRS"));
            task.Start();
            return await task;
        }


        public async Task<bool> SaveConfiguration(IQrsConfiguration cfg)
        {
            // The stored section is the starting point, so every saved field except Url keeps its
            // current value.
            IQrsConfiguration cfgToSave = _configuration.CreateOrDefault<QrsConfiguration>("QRS");
            cfgToSave.Url = cfg.Url;
            return await _modifier.Save("QRS", cfgToSave);
        }


        public async Task<bool> TestConfiguration(IQrsConfiguration cfg)
        {
            var test = new Task<bool>(() =>
            {
                bool success = false;

                try
                {
                    var cert = _certificatesProviderService.GetClientCertificate();
                    var certificates = _certificatesProviderService.LoadCertificates();

                    var url = new UriBuilder(cfg.Url)
                    {
                        Port = cfg.Port == -1 ? 4242 : cfg.Port
                    }.Uri;

                    // The Resource value set here replaces the "about" passed to the constructor,
                    // so the request goes to app/about under the URL.
                    var request = new RestRequest("about")
                    {
                        Method = Method.GET,
                        Resource = "app/about"
                    };
                    var xrfKey = XrfValue(16);
                    request.AddParameter(GarvovexSenseXrfParameter, xrfKey);
                    request.AddHeader(GarvovexSenseXrfHeader, xrfKey);
                    request.AddUserHttpHeader(cfg.UserDirectory, cfg.UserId);

                    var qrsClient = new RestClient(url)
                    {
                        IgnoreResponseStatusCode = true,
                        Serializers = new JsonSerializerAdapter()
                    };
                    qrsClient.IgnoreResponseStatusCode = true;
                    // This blocking wait runs inside the started task, not on the caller's thread.
                    var response = qrsClient.SendAsync(request).GetAwaiter().GetResult();
                    var configuration = JsonConvert.DeserializeObject<QrsAbout>(response.Content);

                    // Any exception above skips this check, so success stays false.
                    if (!string.IsNullOrEmpty(configuration.buildVersion))
                    {
                        success = true;
                    }
                }
                catch (Exception ex) { }
                return success;
            });
            test.Start();

            return await test;
        }

        /// <summary>
        /// Each random byte picks one of the 36 characters by b % 36, so XrfValue(16) returns 16
        /// characters; for example, byte 40 gives index 4, which is 'E'.
        /// </summary>
        private static readonly Func<ushort, string> XrfValue = (ushort l) => {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            using (var gen = RandomNumberGenerator.Create())
            {
                var bytes = new byte[l];
                gen.GetBytes(bytes);
                return new String(bytes.Select(b => chars[b % chars.Length]).ToArray());
            }
        };
    }
}
