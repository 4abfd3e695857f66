/*
 * Builds a Polly async retry policy for opening Npgsql connections. It retries when an exception,
 * or any exception nested inside it, is a connection-type error, or when the result is null. Each
 * wait is exponentially longer than the last.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Net.Sockets;
using Npgsql;
using Polly;
using Polly.Retry;

namespace Garvovex.ServiceUtils.Persistence.Configuration
{
    public static class ConnectionRetryPolicy
    {
        public static RetryPolicy<NpgsqlConnection> Create(int maxRetries, int retryTimeMs, Action<int, int , Exception> onRetry = null)
        {
            return Policy
                .Handle<Exception>(IsConnectionError)
                .OrResult<NpgsqlConnection>(r => r == null)
                .WaitAndRetryAsync(maxRetries,
                    retryAttempt => TimeSpan.FromMilliseconds(Math.Pow(2,retryAttempt)* retryTimeMs),
                    (result, timeSpan, retryCount, context) =>
                    {
                        // result.Exception is null when the retry was caused by a null result
                        // rather than an exception.
                        onRetry?.Invoke(retryCount,maxRetries, result.Exception);
                    });

        }

        private static bool IsConnectionError(Exception ex)
        {
            if (ex is DbException || ex is IOException || ex is SocketException)
            {
                return true;
            }

            // Walks the InnerException chain, so a SocketException wrapped in another exception
            // still counts.
            return ex.InnerException != null && IsConnectionError(ex.InnerException);
        }
    }
}
