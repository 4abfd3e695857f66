using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Garvovex.ServiceUtils.Configuration;
using Garvovex.ServiceUtils.Services;

namespace GaltaRen.Sense;

public class QrsConnectionService : IQrsConnectionService
{
    private readonly IConfiguration _configuration;
    private readonly IConfigurationModifier _modifier;
    private readonly CertificatesProviderService _certificatesProviderService;
    private readonly ILogger _logger;
    
    private const string GarvovexSenseXrfHeader = "X-Garvovex-XrfKey";
    private const string GarvovexSenseXrfParameter = "XrfKey";

    
    /// <summary>
    /// Builds a key of l characters, each picked independently by the cryptographic generator from
    /// 36 uppercase letters and digits; a length of 16 gives 16 such characters.
    /// </summary>
    private static readonly Func<ushort, string> XrfValue = l =>
    {
        return new string(Enumerable.Repeat("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", l).Select(s => s[RandomNumberGenerator.GetInt32(s.Length)])
            .ToArray());
    };


    public QrsConnectionService(IConfiguration cfg, IConfigurationModifier mod, CertificatesProviderService cert, ILoggerFactory factory)
    {
        _configuration = cfg;
        _modifier = mod;
        _certificatesProviderService = cert;
        _logger = factory.CreateLogger<IQrsConnectionService>();
    }
    
    public async Task<IQrsConfiguration?> GetConfiguration()
    {
        var task = new Task<IQrsConfiguration?>(() =>
        {
            var r = _configuration.CreateOrDefault<QrsConfiguration>("QRS");
            return r;
        });
        // The task is created unstarted, so it must be started here; awaiting it without Start
        // would never complete.
        task.Start();
        var value = await task;
        return value;
    }

    public async Task<bool> SaveConfiguration(IQrsConfiguration cfg)
    {
        // Reads the stored QRS section first, so only Url changes and the other settings are saved
        // back as they were.
        var options = _configuration.CreateOrDefault<QrsConfiguration>("QRS");

        options.Url = cfg.Url;
        var r = await _modifier.Save("QRS", options);

        return r;
    }

    public async Task<bool> TestConfiguration(IQrsConfiguration cfg)
    {
        var task = new Task<bool>(() =>
        {
            return false;
        });
        task.Start();
        return await task;
    }
}
