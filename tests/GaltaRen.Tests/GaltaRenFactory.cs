using Garvovex.ServiceUtils.Configuration;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace GaltaRen.Tests;

/// <summary>
/// Hosts the real Startup as Program.Main does (content root = the output folder with appsettings.json,
/// StartupConfigurationService), in memory; Settings override appsettings.json.
/// </summary>
public class GaltaRenFactory : WebApplicationFactory<Startup>
{
    public Dictionary<string, string?> Settings { get; } = new();

    protected override IWebHostBuilder CreateWebHostBuilder() =>
        new WebHostBuilder()
            .UseContentRoot(AppContext.BaseDirectory)
            .ConfigureAppConfiguration((context, config) => config
                .SetBasePath(context.HostingEnvironment.ContentRootPath)
                .AddJsonFile("appsettings.json", true, false)
                .AddInMemoryCollection(Settings))
            .ConfigureServices(services => services.AddSingleton<IStartupConfigurationService, StartupConfigurationService>())
            .UseStartup<Startup>();
}
