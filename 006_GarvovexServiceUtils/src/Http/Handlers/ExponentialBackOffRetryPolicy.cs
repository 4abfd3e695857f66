/*
 * Builds Polly retry policies with exponential back-off for HTTP calls. The non-generic Create
 * retries network exceptions and responses whose status is retryable. The generic Create instead
 * reads StatusCode from an IRetryable result or exception type. Both forms add any extra codes
 * passed by the caller to the built-in six and share the same delay formula. They also report each
 * retry through an optional callback.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Polly;
using Polly.Retry;
using Garvovex.ServiceUtils.Configuration;

namespace Garvovex.ServiceUtils.Http.Handlers
{
    public static class ExponentialBackOffRetryPolicy
    {
        /// <summary>
        /// The default retryable statuses: 429, 408, 500, 502, 503 and 504. Callers can add to
        /// these but never remove any.
        /// </summary>
        private static readonly HttpStatusCode[] RetryableStatusCodes =
        {
            HttpStatusCode.TooManyRequests,
            HttpStatusCode.RequestTimeout,
            HttpStatusCode.InternalServerError,
            HttpStatusCode.BadGateway,
            HttpStatusCode.ServiceUnavailable,
            HttpStatusCode.GatewayTimeout
        };

        public static AsyncRetryPolicy<HttpResponseMessage> Create(
            int maxRetries,
            int retryTimeMs,
            Action<HttpResponseMessage, int, int, Exception> onRetry = null,
            params HttpStatusCode[] retryableStatusCodes)
        {
            // Union drops duplicates, so passing a code that is already built in has no effect.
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
        /// Retries results and exceptions whose status code is one of the retryable codes, with waits
        /// of 2^n * retryTimeMs; onRetry is awaited before each wait.
        /// </summary>
        public static AsyncRetryPolicy<T1> Create<T1, T2>(
            int maxRetries,
            int retryTimeMs,
            Func<T1, int, int, Exception, Task> onRetry = null,
            params HttpStatusCode[] retryableStatusCodes)
            where T1 : IRetryable
            where T2 : Exception, IRetryable
        {
            var allRetryableStatusCodes = RetryableStatusCodes.Union(retryableStatusCodes);
            // Only exceptions of type T2 carrying a retryable status are retried here. Network
            // errors matched by IsNetworkError are not covered by this overload.
            return Policy
                .Handle<T2>(ex => allRetryableStatusCodes.Contains(ex.StatusCode))
                .OrResult<T1>(result => allRetryableStatusCodes.Contains(result.StatusCode))
                .WaitAndRetryAsync(
                    maxRetries,
                    retryAttempt => TimeSpan.FromMilliseconds(Math.Pow(2, retryAttempt) * retryTimeMs),
                    (result, timeSpan, retryCount, context) => onRetry?.Invoke(result.Result, retryCount, maxRetries, result.Exception) ?? Task.CompletedTask);
        }

        /// <summary>
        /// An exception counts as a network error if it, or any exception along its InnerException
        /// chain, is a SocketException or HttpRequestException. Only the single InnerException link
        /// is followed at each level.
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
