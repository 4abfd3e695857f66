/*
 * Wires security into service startup: JWT bearer authentication, the Kestrel listening endpoint
 * with optional TLS and client certificates, and identity-header authorization. ConfigureServices
 * runs these three steps in order from the settings held in the protected properties.
 * ConfigureEnvironment and Configure are empty virtual hooks that subclasses may fill.
 */
using System.Net;
using System.Security.Authentication;
using JetBrains.Annotations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc.Authorization;
using Microsoft.AspNetCore.Mvc.Internal;
using Microsoft.IdentityModel.Tokens;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Garvovex.ServiceUtils.Authentication;
using Garvovex.ServiceUtils.Security.Certificates;

namespace Garvovex.ServiceUtils.Configuration
{
    public class SecurityConfigurationService : IStartupConfigurationService
    {
        /// <summary>
        /// Leaves all three settings null, so ConfigureServices registers nothing unless a subclass
        /// assigns the protected properties.
        /// </summary>
        public SecurityConfigurationService()
            : this(null, null, null) { }

        public SecurityConfigurationService(JwtAuthenticationConfiguration jwtAuthenticationConfig, IServerConfiguration serverConfig, AuthorizationConfiguration authorizationConfig)
        {
            JwtAuthenticationConfig = jwtAuthenticationConfig;
            ServerConfig = serverConfig;
            AuthorizationConfig = authorizationConfig;
        }

        protected JwtAuthenticationConfiguration JwtAuthenticationConfig { get; set; }

        protected IServerConfiguration ServerConfig { get; set; }

        protected AuthorizationConfiguration AuthorizationConfig { get; set; }

        public virtual void ConfigureEnvironment(IHostingEnvironment env, IConfiguration configuration) { }

        /// <summary>
        /// Each step returns early when its settings are null or disabled. The JWT step and the
        /// identity-header step each add a global AuthorizeFilter, so enabling both makes every MVC
        /// request meet both policies.
        /// </summary>
        public virtual void ConfigureServices(IServiceCollection services, IMvcCoreBuilder mvcBuilder)
        {
            ConfigureJwtAuthentication(services, JwtAuthenticationConfig, mvcBuilder);
            ConfigureServerSecurity(services, ServerConfig);
            ConfigureAuthorization(services, mvcBuilder, AuthorizationConfig);
        }

        public virtual void Configure(IApplicationBuilder app) { }

        /// <summary>
        /// Acts only when the settings exist, are enabled and name a non-blank header. The policy
        /// requires the name claim that GenericIdentity produces, and it is evaluated only against
        /// the identity-header scheme, so a bearer token does not satisfy it.
        /// </summary>
        protected static void ConfigureAuthorization(IServiceCollection services, IMvcCoreBuilder mvcBuilder, AuthorizationConfiguration authConfig)
        {
            if (authConfig != null &&
                authConfig.Enable &&
                !string.IsNullOrWhiteSpace(authConfig.IdentityHeader))
            {
                var policy = new AuthorizationPolicyBuilder();

                services.AddIdentityHeaderAuthentication(authConfig.IdentityHeader);
                // Note! If we add other authentication methods, the configuration and defaults for ChallengeScheme is no longer valid.
                policy.RequireClaim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name");
                policy.AuthenticationSchemes.Add(IdentityHeaderOptions.AuthenticationScheme);

                mvcBuilder.AddMvcOptions( options => options.Filters.Add(new AuthorizeFilter(policy.Build())));
            }
        }


        /// <summary>
        /// Does nothing without server settings. Any exception from Validate surfaces here, while
        /// services are configured. Kestrel listens on all IPv4 addresses at config.Port. The
        /// listen callback runs when Kestrel's options are built, so certificates are loaded, and
        /// load failures appear, at that point and not here.
        /// </summary>
        private static void ConfigureServerSecurity(IServiceCollection services, IServerConfiguration config)
        {
            if (config == null) return;

            config.Validate();
            
            var securityConfig = config.Tls;

            // ReSharper disable once SuggestBaseTypeForParameter
            services.Configure<KestrelServerOptions>(serverOptions =>
            {
                serverOptions.Listen(IPAddress.Any, config.Port,
                    options =>
                    {
                        if (securityConfig == null || !securityConfig.Enable) return;

                        var serverCert = securityConfig.ServerCertificate.CreateProvider()
                            .GetCertificate(string.Empty);

                        var httpsOptions = new HttpsConnectionAdapterOptions
                        {
                            ServerCertificate = serverCert
                        };

                        // With a root certificate configured, a client must present a certificate,
                        // and PinnedCertificateValidator.Validate, built on the root provider,
                        // decides whether it is accepted.
                        if (securityConfig.RootCertificate != null)
                        {
                            var rootCert = securityConfig.RootCertificate.CreateProvider();
                            var pinnedCertValidator = new PinnedCertificateValidator(rootCert);

                            httpsOptions.ClientCertificateMode = ClientCertificateMode.RequireCertificate;
                            httpsOptions.ClientCertificateValidation =
                                pinnedCertValidator.Validate;
                        }

                        options.UseHttps(httpsOptions);
                    });
            });
        }

        /// <summary>
        /// When enabled, a global filter requires an authenticated user from the "Bearer" scheme on
        /// every MVC action. The Validate* flags and the issuer and audience lists are mapped
        /// one-to-one into the token validation parameters.
        /// </summary>
        private void ConfigureJwtAuthentication(IServiceCollection services, JwtAuthenticationConfiguration jwtConfig, IMvcCoreBuilder mvcBuilder)
        {
            if (jwtConfig == null || !jwtConfig.Enable) return;

            var policy = new AuthorizationPolicyBuilder()
                .AddAuthenticationSchemes("Bearer")
                .RequireAuthenticatedUser()
                .Build();

            mvcBuilder.AddMvcOptions(config =>
            {
                config.Filters.Add(new AuthorizeFilter(policy));
            });

            // Map config to TokenValidationParameters
            var tokenValidationParameters = new TokenValidationParameters
            {
                ValidateIssuerSigningKey = jwtConfig.ValidateIssuerSigningKey,
                ValidateIssuer = jwtConfig.ValidateIssuer,
                ValidIssuers = jwtConfig.ValidIssuers,
                ValidateAudience = jwtConfig.ValidateAudience,
                ValidAudiences = jwtConfig.ValidAudiences,
                ValidateLifetime = jwtConfig.ValidateLifetime
            };

            // Also set as the default authorization policy, so a plain [Authorize] attribute uses
            // bearer authentication as well.
            services.AddAuthorization(options =>
            {
                options.DefaultPolicy = new AuthorizationPolicyBuilder()
                    .AddAuthenticationSchemes("Bearer")
                    .RequireAuthenticatedUser()
                    .Build();
            });
            
            services.AddAuthentication(options =>
            {
                options.DefaultAuthenticateScheme = "Bearer";
                options.DefaultChallengeScheme = "Bearer";
            }).AddJwtBearer(options =>
            {
                options.TokenValidationParameters = tokenValidationParameters;

                // Workaround to get the security token validator, that has already been registered
                options.SecurityTokenValidators.Clear();
                options.SecurityTokenValidators.Add(
                    services.BuildServiceProvider().GetRequiredService<ISecurityTokenValidator>());
                
            });
        }
    }
}
