/*
 * Reads, saves and checks the connection settings for a QRS held under the "QRS" configuration
 * section. Reading and saving go through the injected configuration and modifier. The check builds
 * a one-off GET to the QRS "about" endpoint, using a random key that is sent both in the query
 * string and in a header. No state is shared between calls beyond the injected services.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Garvovex.ServiceUtils.Http.Extensions;
using Garvovex.ServiceUtils.Configuration;
using Garvovex.ServiceUtils.Services;

namespace GaltaRen.Sense;

public class QrsConnectionService : IQrsConnectionService
{
    private readonly IConfiguration _configuration;
    private readonly IConfigurationModifier _modifier;
    private readonly CertificatesProviderService _certificatesProviderService;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger _logger;
    
    private const string GarvovexSenseXrfHeader = "X-Garvovex-XrfKey";
    private const string GarvovexSenseXrfParameter = "XrfKey";

    
    /// <summary>
    /// Builds an l-character key: the 36-character alphabet is repeated l times and one character
    /// is drawn at random from each copy, so XrfValue(16) yields 16 characters from A–Z and 0–9.
    /// </summary>
    private static readonly Func<ushort, string> XrfValue = l =>
    {
        return new string(Enumerable.Repeat("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", l).Select(s => s[RandomNumberGenerator.GetInt32(s.Length)])
            .ToArray());
    };


    public QrsConnectionService(IConfiguration cfg, IConfigurationModifier mod, CertificatesProviderService certificatesProviderService, IHttpClientFactory httpClientFactory, ILoggerFactory factory)
    {
        _configuration = cfg;
        _modifier = mod;
        _certificatesProviderService = certificatesProviderService;
        _httpClientFactory = httpClientFactory;
        // Log entries use the interface name as their category, not the class name.
        _logger = factory.CreateLogger<IQrsConnectionService>();
    }
    
    public async Task<IQrsConfiguration?> GetConfiguration()
    {
        // The synchronous read of the "QRS" section runs as a started task, so callers get an
        // awaitable result.
        var task = new Task<IQrsConfiguration?>(() =>
        {
            return _configuration.CreateOrDefault<QrsConfiguration>("QRS");
        });
        task.Start();
        return await task;
    }

    public async Task<bool> SaveConfiguration(IQrsConfiguration cfg)
    {
        // Loads the stored section first and overwrites only Url, so the other stored QRS settings
        // are written back unchanged.
        var options = _configuration.CreateOrDefault<QrsConfiguration>("QRS");

        options.Url = cfg.Url;
        return await _modifier.Save("QRS", options);
    }

    /// <summary>
    /// Asks the QRS at cfg.Url for "about" through the service's own QRS client (its headers,
    /// certificates and retries); true only when the answer holds a buildVersion, false on any error.
    /// </summary>
    public async Task<bool> TestConfiguration(IQrsConfiguration cfg)
    {
        try
        {
            var client = _httpClientFactory.CreateClient(nameof(IQrsRestClient)).SetBaseAddress(cfg.Url);
            var xrfKey = XrfValue(16);
            using var request = new HttpRequestMessage(HttpMethod.Get, $"about?{GarvovexSenseXrfParameter}={xrfKey}");
            // The same key goes in the query string and in the header; the QRS refuses the request
            // unless the two match.
            request.Headers.Add(GarvovexSenseXrfHeader, xrfKey);
            using var response = await client.SendAsync(request);
            // A body that is not valid JSON throws here, and the catch turns that into false.
            var about = JObject.Parse(await response.Content.ReadAsStringAsync());
            return !string.IsNullOrEmpty((string?)about["buildVersion"]);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("QrsConnectionService.TestConfiguration::{url} failed: {message}", cfg.Url, ex.Message);
            return false;
        }
    }
}
