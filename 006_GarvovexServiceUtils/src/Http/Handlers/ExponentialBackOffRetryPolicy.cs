using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Polly;
using Polly.Retry;

namespace Garvovex.ServiceUtils.Http.Handlers
{
    /// <summary>
    /// Retries network errors and a set of transient status codes with waits that double each time.
    /// </summary>
    public static class ExponentialBackOffRetryPolicy
    {
        private static readonly HttpStatusCode[] RetryableStatusCodes =
        {
            HttpStatusCode.TooManyRequests,
            HttpStatusCode.RequestTimeout,
            HttpStatusCode.InternalServerError,
            HttpStatusCode.BadGateway,
            HttpStatusCode.ServiceUnavailable,
            HttpStatusCode.GatewayTimeout
        };

        public static RetryPolicy<HttpResponseMessage> Create(
            int maxRetries,
            int retryTimeMs,
            Action<HttpResponseMessage, int, int, Exception> onRetry = null,
            params HttpStatusCode[] retryableStatusCodes)
        {
            // Extra codes are added to the built-in set, never removing any.
            var allRetryableStatusCodes = RetryableStatusCodes.Union(retryableStatusCodes);
            return Policy
                .Handle<Exception>(IsNetworkError)
                .OrResult<HttpResponseMessage>(response => allRetryableStatusCodes.Contains(response.StatusCode))
                .WaitAndRetryAsync(
                    maxRetries,
                    retryAttempt => TimeSpan.FromMilliseconds(Math.Pow(2, retryAttempt) * retryTimeMs),
                    (result, timeSpan, retryCount, context) => onRetry?.Invoke(result.Result, retryCount, maxRetries, result.Exception));
        }

        /// <summary>
        /// Walks the inner exception chain, so a wrapped SocketException still counts as a network
        /// error.
        /// </summary>
        private static bool IsNetworkError(Exception ex)
        {
            if (ex is SocketException || ex is HttpRequestException)
            {
                return true;
            }

            return ex.InnerException != null && IsNetworkError(ex.InnerException);
        }
    }
}
