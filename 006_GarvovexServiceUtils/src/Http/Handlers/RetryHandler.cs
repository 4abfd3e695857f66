/*
 * A delegating handler that runs each send through a Polly policy.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Polly;

namespace Garvovex.ServiceUtils.Http.Handlers
{
    public class RetryHandler : DelegatingHandler
    {
        private readonly IAsyncPolicy<HttpResponseMessage> _policy;

        public RetryHandler(IAsyncPolicy<HttpResponseMessage> policy)
        {
            _policy = policy;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Each retry calls the inner handler again with the same request object and
            // cancellation token. The policy decides which outcomes trigger another attempt.
            return await _policy.ExecuteAsync(() => base.SendAsync(request, cancellationToken));
        }
    }
}
