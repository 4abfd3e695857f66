/*
 * Registers a full MVC service stack on an IServiceCollection by chaining the core builder
 * extensions for API explorer, authorization, formatter mappings, views, data annotations and JSON
 * formatters. The overload that takes a setup action registers the options callback first and then
 * calls the parameterless overload.
 */
using System;
using Microsoft.AspNetCore.Mvc;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class ServiceCollectionMvcCoreExtensions
    {
        public static IMvcCoreBuilder AddMvc(this IServiceCollection services)
        {
            if (services == null)
            {
                throw new ArgumentNullException(nameof(services));
            }

            return services
                .AddMvcCore()
                .AddApiExplorer()
                .AddAuthorization()
                .AddFormatterMappings()
                .AddViews()
                .AddDataAnnotations()
                .AddJsonFormatters();
        }

        public static IMvcCoreBuilder AddMvc(this IServiceCollection services, Action<MvcOptions> setupAction)
        {
            if (services == null)
            {
                throw new ArgumentNullException(nameof(services));
            }

            // Configure only records the callback, which runs when MvcOptions is resolved, so
            // registering it before the builder chain still takes effect.
            services.Configure(setupAction);

            return services.AddMvc();
        }
    }
}
