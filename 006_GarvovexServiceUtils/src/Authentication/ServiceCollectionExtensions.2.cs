/*
 * Registers a header-based authentication scheme with ASP.NET Core and can add a global MVC
 * authorization filter tied to it. The overload taking configureOptions checks only its own
 * delegate. It hands scheme setup and the services null check to the two-argument overload, then
 * registers the delegate against AuthenticationOptions. The scheme handler reads the identity from
 * the named header and stores it under the standard name claim URI. The optional filter demands
 * that same claim, so the two must stay in step. GetAuthenticationOptions reads the options back
 * from a provider built from the registrations present at the time of the call.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Authorization;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace Garvovex.ServiceUtils.Authentication
{
    public static class ServiceCollectionExtensions
    {
        public static AuthenticationBuilder AddIdentityHeaderAuthentication(
            this IServiceCollection services,
            string header,
            Action<AuthenticationOptions> configureOptions,
            bool addMvcFilter = false)
        {
            // Checked before any registration happens, so a null delegate leaves the service
            // collection unchanged.
            if (configureOptions == null) throw new ArgumentNullException(nameof(configureOptions));

            // handles null check on services
            var authBuilder = services.AddIdentityHeaderAuthentication(header, addMvcFilter);

            // Configure authentication options via this ugly hackery.
            services.Configure(configureOptions);

            return authBuilder;
        }

        public static AuthenticationBuilder AddIdentityHeaderAuthentication(
            this IServiceCollection services,
            string header,
            bool addMvcFilter = false)
        {
            if (services == null)
            {
                throw new ArgumentNullException(nameof(services));
            }

            // Null, empty or whitespace-only header names such as "  " are rejected with
            // ArgumentException before AddAuthentication runs.
            if (string.IsNullOrWhiteSpace(header))
            {
                throw new ArgumentException("Value cannot be null or whitespace", nameof(header));
            }

            var builder = services
                .AddAuthentication()
                .AddScheme<IdentityHeaderOptions, IdentityHeaderAuthenticationHandler>(
                    IdentityHeaderOptions.AuthenticationScheme,
                    option =>
                    {
                        // Same URI as ClaimTypes.Name; the filter policy below requires this exact
                        // claim type, so changing one without the other makes every filtered
                        // request fail authorization.
                        option.ClaimType = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name";
                        option.HeaderName = header;
                    });

            // if this is enabled, all service methods must have authentication
            if (addMvcFilter)
            {
                services.AddMvcCore(config =>
                {
                    var policy = new AuthorizationPolicyBuilder()
                        .RequireClaim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name")
                        .AddAuthenticationSchemes(
                            IdentityHeaderOptions.AuthenticationScheme)
                        .Build();

                    config.Filters.Add(new AuthorizeFilter(policy));
                });
            }

            return builder;
        }

        public static AuthenticationOptions GetAuthenticationOptions(this IServiceCollection services)
        {
            // Builds a provider from what has been registered so far, so later registrations are
            // not seen; the null-conditional yields null when no options monitor is registered.
            var serviceProvider = services.BuildServiceProvider();

            return serviceProvider.GetService<Microsoft.Extensions.Options.IOptionsMonitor<AuthenticationOptions>>()?.CurrentValue;
        }
    }
}
