/*
 * Authenticates a request from one HTTP header. When the header named in the options is present,
 * its value becomes the name of a principal issued under this scheme. When it is absent, the
 * handler gives no result, so other schemes and authorization decide the outcome. Challenges are
 * answered with 403 rather than the usual 401.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using System.Security.Principal;
using System.Security.Claims;
using Garvovex.ServiceUtils.Authentication;

namespace Garvovex.ServiceUtils.Authentication
{
    public class IdentityHeaderAuthenticationHandler : AuthenticationHandler<IdentityHeaderOptions>
    {
        private const int DefaultChallengeResponseCode = 403;

        public IdentityHeaderAuthenticationHandler(IOptionsMonitor<IdentityHeaderOptions> options, ILoggerFactory logger, UrlEncoder encoder)
            : base(options, logger, encoder)
        {
        }

        protected override Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            if (Request.Headers.TryGetValue(Options.HeaderName, out var name))
            {
                // The configured ClaimType is passed as the identity's authentication type, which
                // options validation keeps non-blank, so the identity counts as authenticated.
                // GenericIdentity stores the header value as a Name claim.
                var identity = new GenericIdentity(name, Options.ClaimType);
                var principal = new ClaimsPrincipal(identity);
                var ticket = new AuthenticationTicket(principal, Scheme.Name);

                return Task.FromResult(AuthenticateResult.Success(ticket));
            }

            // NoResult rather than Fail, so a missing header leaves the request anonymous instead
            // of rejecting it.
            return Task.FromResult(AuthenticateResult.NoResult());
        }

        protected override Task HandleChallengeAsync(AuthenticationProperties properties)
        {

            // Preempting the default behavior of the middleware.
            // This authentication handler preempts "Challenge" outcomes issued by the middleware
            // and repurposes them to provide a "Forbid" result.
            Response.StatusCode = DefaultChallengeResponseCode;
            return Task.CompletedTask;
        }
    }
}
