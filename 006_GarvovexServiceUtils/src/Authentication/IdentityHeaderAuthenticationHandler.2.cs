/*
 * Authenticates a request from one configured header. When the header is present, its value
 * becomes the name of a GenericIdentity in a ticket for this scheme. When it is absent the handler
 * returns NoResult, which leaves the decision to other schemes or to authorization. A challenge
 * answers 403 instead of the base handler's 401.
 */
using System.Security.Claims;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace  Garvovex.ServiceUtils.Authentication
{
    public class IdentityHeaderAuthenticationHandler : AuthenticationHandler<IdentityHeaderOptions>
    {
        private const int DefaultChallengeResponseCode = 403;


        public IdentityHeaderAuthenticationHandler(
            IOptionsMonitor<IdentityHeaderOptions> options,
            ILoggerFactory logger,
            UrlEncoder encoder,
            ISystemClock clock)
            : base(options, logger, encoder, clock)
        { }

        protected override Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            // Presence alone decides, so a header with an empty value still succeeds.
            // Options.ClaimType is passed as the identity's authentication type. GenericIdentity
            // adds the standard name claim that the identity-header policy in
            // SecurityConfigurationService requires.
            if (Request.Headers.TryGetValue(Options.HeaderName, out var identityHeaderValue))
            {
                return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(
                    new ClaimsPrincipal(new GenericIdentity(identityHeaderValue, Options.ClaimType)), Scheme.Name)));
            }
            return Task.FromResult(AuthenticateResult.NoResult());
        }


        protected override Task HandleChallengeAsync(AuthenticationProperties properties)
        {
            Response.StatusCode = DefaultChallengeResponseCode;
            
            return Task.CompletedTask;
        }
    }
}
