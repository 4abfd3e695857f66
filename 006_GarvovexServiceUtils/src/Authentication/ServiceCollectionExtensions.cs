using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using System;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Authorization;
using Garvovex.ServiceUtils.Authentication;

namespace Garvovex.ServiceUtils.Authentication
{
    /// <summary>
    /// Helpers that register the identity header scheme and, optionally, a global MVC authorization
    /// filter.
    /// </summary>
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Enables Identity header authentication and authorization.
        /// </summary>
        /// <param name="services">Collection of application services</param>
        /// <param name="header">Identity header name in the HTTP request, such as "x-garvovex-xrfkey"</param>
        /// <param name="configureOptions">Configuration of the options</param>
        /// <param name="addMvcFilter">If true, MVC filter with the authorization policy is added to the DI context.</param>
        /// <returns>Authentication builder instance.</returns>
        public static AuthenticationBuilder AddIdentityHeaderAuthentication(this IServiceCollection services, string header, Action<AuthenticationOptions> configureOptions, bool addMvcFilter = false)
        {
            // This check runs before anything is registered, so a null delegate leaves the
            // collection unchanged.
            if (configureOptions == null)
            {
                throw new ArgumentNullException(nameof(configureOptions));
            }

            var builder = services.AddIdentityHeaderAuthentication(header, addMvcFilter);

            // This configures AuthenticationOptions (default schemes and so on), not
            // IdentityHeaderOptions.
            services.Configure(configureOptions);
            return builder;
        }

        /// <summary>
        /// Enables Identity header authentication and authorization.
        /// </summary>
        /// <param name="services">Collection of application services</param>
        /// <param name="header">Identity header name in the HTTP request, such as "x-garvovex-xrfkey"</param>
        /// <param name="addMvcFilter">If true, MVC filter with the authorization policy is added to the DI context.</param>
        /// <returns>Authentication builder instance.</returns>
        public static AuthenticationBuilder AddIdentityHeaderAuthentication(this IServiceCollection services, string header, bool addMvcFilter = false)
        {
            if (services == null)
            {
                throw new ArgumentNullException(nameof(services));
            }

            if (string.IsNullOrWhiteSpace(header))
            {
                throw new ArgumentException("Value cannot be null or whitespace", nameof(header));
            }

            var builder = services.AddAuthentication()
                .AddScheme<IdentityHeaderOptions, IdentityHeaderAuthenticationHandler>(IdentityHeaderOptions.AuthenticationScheme, option =>
            {
                // The claim type is fixed to Name, which is the claim the MVC policy below
                // requires.
                option.ClaimType = ClaimTypes.Name;
                option.HeaderName = header;
            });

            // The filter applies to every MVC action. A request without the header gets no Name
            // claim and fails the policy.
            if (addMvcFilter)
            {
                services.AddMvcCore(config =>
                {
                    var policy = new AuthorizationPolicyBuilder();
                    policy.RequireClaim(ClaimTypes.Name);
                    policy.AuthenticationSchemes.Add(IdentityHeaderOptions.AuthenticationScheme);

                    config.Filters.Add(new AuthorizeFilter(policy.Build()));
                });
            }

            return builder;
        }

        /// <summary>
        /// Returns authentication options
        /// </summary>
        /// <param name="services">Collection of application services</param>
        /// <returns>authentication options</returns>
        public static AuthenticationOptions GetAuthenticationOptions(this IServiceCollection services)
        {
            // Builds a separate provider from the registrations made so far. Options configured
            // after this call are not seen. Returns null when no options monitor is registered.
            var provider = services.BuildServiceProvider();
            var monitor = provider.GetService<IOptionsMonitor<AuthenticationOptions>>();

            return monitor == null ? null : monitor.CurrentValue;
        }
    }
}
