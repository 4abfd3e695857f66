/*
 * Builds a Polly retry policy for opening Npgsql connections. It retries on connection-type
 * exceptions found anywhere in the inner-exception chain, or on a null result, with exponential
 * backoff.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Net.Sockets;
using Npgsql;
using Polly;
using Polly.Retry;

namespace Garvovex.ServiceUtils.Persistence.Configuration;

public static class ConnectionRetryPolicy {
    public static AsyncRetryPolicy<NpgsqlConnection> Create(
        int maxRetries, int retryTimeMs, Action<int, int, Exception> onRetry = null) {
        return Policy<NpgsqlConnection>
               .Handle<Exception>(IsConnectionError)
               .OrResult(r => r == null)
               .WaitAndRetryAsync(maxRetries,
                   retryAttempt => TimeSpan.FromMilliseconds(Math.Pow(2, retryAttempt) * retryTimeMs),
                   (result, _, retryCount, _) => onRetry?.Invoke(retryCount, maxRetries, result.Exception));
    }

    private static bool IsConnectionError(Exception ex) {
        if (ex
            is DbException
            or IOException
            or SocketException
           ) {
            return true;
        }

        // Recurses down InnerException, so a connection error wrapped at any depth still counts.
        return ex.InnerException != null && IsConnectionError(ex.InnerException);
    }
}
