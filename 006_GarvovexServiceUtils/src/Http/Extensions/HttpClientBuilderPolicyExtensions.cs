/*
 * Adds retry support to HttpClientBuilder by wrapping its handler chain in a RetryHandler.
 */
using Garvovex.ServiceUtils.Http.Handlers;
using Polly;

namespace Garvovex.ServiceUtils.Http.Extensions
{
    public static class HttpClientBuilderPolicyExtensions
    {
        public static HttpClientBuilder AddRetryPolicy(this HttpClientBuilder builder, IAsyncPolicy<System.Net.Http.HttpResponseMessage> policy)
        {
            // The handler is registered as a factory, so it wraps every handler added before it. A
            // null policy becomes a no-op, and requests then pass through unchanged.
            builder.AddHandler(handler => new RetryHandler(policy ?? Policy.NoOpAsync<System.Net.Http.HttpResponseMessage>())
            {
                InnerHandler = handler
            });
            return builder;
        }
    }
}
