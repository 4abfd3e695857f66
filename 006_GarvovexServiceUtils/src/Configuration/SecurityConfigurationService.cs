/*
 * Startup configuration that wires three independent features from the settings given to the
 * constructor: JWT bearer authentication, a Kestrel listener with optional TLS and client
 * certificates, and identity-header authentication. ConfigureServices applies them in that order,
 * and each step returns early when its settings are missing or disabled. Each authentication
 * feature adds its own global MVC authorize filter, so with both enabled, both filters apply to
 * every action. ConfigureEnvironment and Configure are empty virtual methods for derived classes
 * to override.
 */
using System.Security.Cryptography.X509Certificates;
using System.Security.Claims;
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Authorization;
using Garvovex.ServiceUtils.Authentication;
using Garvovex.ServiceUtils.Configuration;
using Garvovex.ServiceUtils.Security.Certificates;
using Microsoft.IdentityModel.Tokens;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Mvc.Authorization;

namespace Garvovex.ServiceUtils.Configuration
{
    /// <summary>
    /// This is common services configuration class.
    /// </summary>
    public class SecurityConfigurationService : IStartupConfigurationService
    {
        /// <summary>
        /// Passes null for every setting, so ConfigureServices configures nothing unless a derived
        /// class sets the protected properties first.
        /// </summary>
        public SecurityConfigurationService() 
            : this(jwtAuthenticationConfig: null, serverConfig: null, authorizationConfig: null)
        {}
        public SecurityConfigurationService( JwtAuthenticationConfiguration jwtAuthenticationConfig
            , IServerConfiguration serverConfig
            , AuthorizationConfiguration authorizationConfig ) 
        {
            JwtAuthenticationConfig = jwtAuthenticationConfig;
            ServerConfig = serverConfig;
            AuthorizationConfig = authorizationConfig;
        }

        /// <summary>
        /// Protected setters let a derived class supply or replace settings before
        /// ConfigureServices reads them.
        /// </summary>
        protected JwtAuthenticationConfiguration JwtAuthenticationConfig { get; set; }
        protected IServerConfiguration ServerConfig { get; set; }
        protected AuthorizationConfiguration AuthorizationConfig { get; set; }


        /// <inheritdoc />
        public virtual void ConfigureEnvironment( IWebHostEnvironment env
            , IConfiguration configuration )
        {

        }

        /// <summary>
        /// Configures the application's JWT authentication, the server's security
        /// and the authorization from the configurations given to this instance.
        /// </summary>
        /// <param name="services">IServiceCollection instance.</param>
        /// <param name="mvcBuilder">Mvc Core builder.</param>		
        public virtual void ConfigureServices
            ( IServiceCollection services
            , IMvcCoreBuilder mvcBuilder )
        {
            // Each call checks its own settings, so any subset of the three features can be turned
            // on independently.
            ConfigureJwtAuthentication(services, JwtAuthenticationConfig, mvcBuilder);
            ConfigureServerSecurity(services, ServerConfig);
            ConfigureAuthorization(services, mvcBuilder, AuthorizationConfig);
        }

        /// <inheritdoc />
        public virtual void Configure(IApplicationBuilder app)
        {

        }


        /// <summary>
        /// Adds identity-header authentication and a global filter requiring a Name claim. Because
        /// the policy lists only the header scheme, only that scheme is run when evaluating this
        /// filter, and the JWT defaults play no part.
        /// </summary>
        protected static void ConfigureAuthorization(IServiceCollection services
                                            , IMvcCoreBuilder mvcBuilder
                                            , AuthorizationConfiguration authConfig)
        {
            // All three checks are needed. A blank header name would make
            // AddIdentityHeaderAuthentication throw ArgumentException.
            if (authConfig != null && authConfig.Enable && !string.IsNullOrWhiteSpace(authConfig.IdentityHeader))
            {
                // Add authentication and mvc authorization filter to policy via schema
                var policy = new AuthorizationPolicyBuilder();
                // addMvcFilter stays false here; the filter is added below through mvcBuilder
                // instead.
                services.AddIdentityHeaderAuthentication(authConfig.IdentityHeader);
                // The handler's GenericIdentity carries a Name claim whenever the header was sent,
                // so this requirement is met by any request that includes the header.
                policy.RequireClaim(ClaimTypes.Name);
                policy.AuthenticationSchemes.Add(IdentityHeaderOptions.AuthenticationScheme);

                mvcBuilder.AddMvcOptions(options =>
                {
                    options.Filters.Add(new AuthorizeFilter(policy.Build()));              
                });
            }
        }


        /// <summary>
        /// Registers a Kestrel endpoint on every IPv4 address at the configured port. TLS is added
        /// only when Tls is present and enabled. Client certificates are demanded only when a root
        /// certificate is also configured.
        /// </summary>
        private static void ConfigureServerSecurity
            ( IServiceCollection services
            , IServerConfiguration config)
        {
            // Without server settings, Kestrel options are left untouched and the host's usual
            // endpoint setup applies.
            if (null == config)
            {
                return;
            }
            
            config.Validate();
            var securityConfig = config.Tls;

            // Setup the server
            services.Configure<KestrelServerOptions>(serverOptions =>
            {
                // Listen runs its callback inside the options lambda, so certificates are loaded
                // when Kestrel resolves its options at startup, not during ConfigureServices.
                serverOptions.Listen(IPAddress.Any, config.Port, (options) =>
                {

                    // Returning here leaves a plain HTTP listener on the port.
                    if (null == securityConfig || !securityConfig.Enable)
                    {
                        return;
                    }

                    // Setup the certificates
                    ICertificateProvider serverCertificate = securityConfig.ServerCertificate.CreateProvider();
                    X509Certificate2 hostCertificate = serverCertificate.GetCertificate();

                    var httpsConnectionAdapterOptions = new HttpsConnectionAdapterOptions
                    {
                        ServerCertificate = hostCertificate,
                    };

                    // Without a root certificate, TLS authenticates only the server, and clients
                    // present no certificate.
                    if (null != securityConfig.RootCertificate)
                    {
                        ICertificateProvider rootCertificate = securityConfig.RootCertificate.CreateProvider();
                        var clientCertValidator = new PinnedCertificateValidator(rootCertificate);

                        // Force client certificate validation
                        httpsConnectionAdapterOptions.ClientCertificateMode = ClientCertificateMode.RequireCertificate;
                        // Each client certificate goes to the pinned validator built from the root
                        // certificate, and a false result refuses the connection.
                        httpsConnectionAdapterOptions.ClientCertificateValidation = clientCertValidator.Validate;
                    }

                    // Go Secure!
                    options.UseHttps(httpsConnectionAdapterOptions);
                });
            });
        }


        /// <summary>
        /// Makes JWT bearer the default authenticate and challenge scheme and requires an
        /// authenticated bearer user on every MVC action. The token validation switches, issuers
        /// and audiences come from the settings.
        /// </summary>
        private void ConfigureJwtAuthentication( IServiceCollection services
                                        , JwtAuthenticationConfiguration jwtConfig 
                                        , IMvcCoreBuilder mvcBuilder)
        {
            // Missing or disabled settings leave JWT bearer authentication entirely unregistered.
            if (jwtConfig == null || !jwtConfig.Enable)
            {
                return;
            }

            // Put restriction on all API to be accessed by authenticated user only.
            var policy = new AuthorizationPolicyBuilder(JwtBearerDefaults.AuthenticationScheme)
                            .RequireAuthenticatedUser()
                            .Build();

            // A global filter, so every MVC action needs an authenticated bearer user unless it
            // opts out with AllowAnonymous.
            mvcBuilder.AddMvcOptions(config => 
            {
                config.Filters.Add(new AuthorizeFilter(policy));
            });

            // Validate the JWT Bearer attached to request 
            TokenValidationParameters tokenValidationParameters = new TokenValidationParameters
            {
                ValidateIssuerSigningKey = jwtConfig.ValidateIssuerSigningKey,
                ValidateIssuer = jwtConfig.ValidateIssuer,
                ValidIssuers = jwtConfig.ValidIssuers,
                ValidateAudience = jwtConfig.ValidateAudience,
                ValidAudiences = jwtConfig.ValidAudiences,
                ValidateLifetime = jwtConfig.ValidateLifetime,
            };

            // DefaultPolicy governs [Authorize] attributes without a named policy, so those
            // attributes also authenticate through JWT bearer.
            services.AddAuthorization(options => 
            {
                // Give bearer authentication ability to default policies. 
                options.DefaultPolicy = new AuthorizationPolicyBuilder(JwtBearerDefaults.AuthenticationScheme)
                                        .RequireAuthenticatedUser()
                                        .Build();
            });


            // With both defaults set, authentication and challenges that name no scheme go to JWT
            // bearer.
            services.AddAuthentication(options => 
            {
                options.DefaultAuthenticateScheme = JwtBearerDefaults.AuthenticationScheme;
                options.DefaultChallengeScheme = JwtBearerDefaults.AuthenticationScheme;
                
            }).AddJwtBearer(options => 
            {
                // The handler uses the parameters object built above.
                options.TokenValidationParameters = tokenValidationParameters;
            });
        }

    }
}
