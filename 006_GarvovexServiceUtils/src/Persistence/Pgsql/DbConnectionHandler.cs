/*
 * Opens Npgsql connections under a supplied Polly policy, so any retries repeat OpenAsync on the
 * same connection and return it once it is open.
 */
using System;
using System.Data.Common;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Npgsql;
using Polly;

namespace Garvovex.ServiceUtils.Persistence.Pgsql;

public class DbConnectionHandler(IAsyncPolicy<NpgsqlConnection> policy) {
    public async Task<NpgsqlConnection> ConnectAsync(string connectionString, CancellationToken token) {
        return await ConnectAsync(new NpgsqlConnection(connectionString), token);
    }

    public async Task<NpgsqlConnection> ConnectAsync(NpgsqlConnection connection, CancellationToken token) {
        // The policy's token reaches OpenAsync, so cancelling stops the open and any pending retry
        // delay.
        return await policy.ExecuteAsync(async ct => {
            await connection.OpenAsync(ct);
            return connection;
        }, token);
    }
}
