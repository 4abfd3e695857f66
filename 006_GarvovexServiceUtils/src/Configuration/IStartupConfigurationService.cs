using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Garvovex.ServiceUtils.Configuration
{
    /// <summary>
    /// Three startup hooks: environment setup, service registration through the MVC core builder,
    /// and request pipeline setup. The builder is passed in so implementations can add MVC filters
    /// or options alongside services.
    /// </summary>
    public interface IStartupConfigurationService
    {
        /// <summary>
        /// Environment specific configurations.
        /// More info at
        /// https://learn.microsoft.com/en-us/aspnet/core/fundamentals/environments 
        /// </summary>
        /// <param name="env">Hosting environment.</param>
        /// <param name="configuration">Application configuration.</param>
        void ConfigureEnvironment(IWebHostEnvironment env, IConfiguration configuration);

        /// <summary>
        /// Add services to the container.
        /// For more information on how to configure your application, visit
        /// https://go.microsoft.com/fwlink/?LinkID=398940.
        /// </summary>
        /// <param name="services">Service collection.</param>
        /// <param name="mvcBuilder">Mvc Core builder for adding options.</param>
        void ConfigureServices
        (
            IServiceCollection services,
            IMvcCoreBuilder mvcBuilder);

        /// <summary>
        /// This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        /// </summary>
        /// <param name="app">Application builder</param>
        void Configure(IApplicationBuilder app);
    }
}
