/*
 * Opens an Npgsql connection under a given async Polly policy. Each attempt calls OpenAsync on the
 * same connection object, and the connection is returned once open. The cancellation token reaches
 * both the policy and OpenAsync.
 */
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Npgsql;
using Polly;

namespace Garvovex.ServiceUtils.Persistence.Pgsql
{
    public class DbConnectionHandler
    {
        private readonly IAsyncPolicy<NpgsqlConnection> _policy;

        public DbConnectionHandler(IAsyncPolicy<NpgsqlConnection> policy) => _policy = policy;

        public async Task<NpgsqlConnection> ConnectAsync(string connectionString,CancellationToken token)
        {
            // This overload sets no certificate callback on the connection it creates.
            return await ConnectAsync(new NpgsqlConnection(connectionString), token);
        }

        public async Task<NpgsqlConnection> ConnectAsync(NpgsqlConnection connection, CancellationToken token)
        {
            return await _policy.ExecuteAsync(async (ct) =>
            {
                await connection.OpenAsync(ct);
                return connection;
            }, token);
        }
    }
}
