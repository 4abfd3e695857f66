/*
 * Startup hooks matching the ASP.NET Core stages: reading hosting environment and configuration,
 * registering services alongside an MVC core builder, and configuring the request pipeline.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Garvovex.ServiceUtils.Configuration
{
    public interface IStartupConfigurationService
    {
        void ConfigureEnvironment(IHostingEnvironment env, IConfiguration configuration);
        void ConfigureServices(IServiceCollection services, IMvcCoreBuilder mvcBuilder);
        void Configure(IApplicationBuilder app);
    }
}
