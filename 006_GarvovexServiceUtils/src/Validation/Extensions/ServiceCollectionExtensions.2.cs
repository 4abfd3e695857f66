/*
 * Registers the validation services as singletons: the chosen IValidationService implementation,
 * the status monitor and the MVC filter.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Garvovex.ServiceUtils.Validation.Filters;

namespace Garvovex.ServiceUtils.Validation.Extensions
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddValidationService<TImplementation>(this IServiceCollection services) where TImplementation: class, IValidationService
        {
            // TryAdd keeps any IValidationService registered earlier, and then TImplementation is
            // ignored. The next two use plain Add and are added again on every call.
            services.TryAddSingleton<IValidationService, TImplementation>();
            services.AddSingleton<ValidationStatusMonitor>();
            services.AddSingleton<ValidationFilter>();
            return services;
        }
    }
}
