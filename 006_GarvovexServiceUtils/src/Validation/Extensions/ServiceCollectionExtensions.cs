/*
 * Registers a validation service implementation along with the singleton status monitor and
 * authorization filter that take it as a dependency.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Garvovex.ServiceUtils.Validation.Filters;

namespace Garvovex.ServiceUtils.Validation.Extensions
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddValidationService<TImplementation>(this IServiceCollection services) where TImplementation : class, IValidationService
        {
            // TryAdd keeps an existing IValidationService registration, so the first
            // implementation wins, while the two lines below add another registration on each
            // call.
            services.TryAddSingleton<IValidationService, TImplementation>();
            services.AddSingleton<ValidationStatusMonitor>();
            services.AddSingleton<ValidationFilter>();
            return services;
        }
    }
}
