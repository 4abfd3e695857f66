/*
 * Produces Npgsql connections from a PostgresConfiguration, asynchronously through ConnectAsync or
 * synchronously through Create. Both take a cancellation token and an optional certificate
 * validator that defaults to null.
 */
using Npgsql;
using Garvovex.ServiceUtils.Configuration;
using Garvovex.ServiceUtils.Security.Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace Garvovex.ServiceUtils.Persistence.Pgsql
{
    public interface IDbConnectionFactory
    {
        Task<NpgsqlConnection> ConnectAsync(PostgresConfiguration configuration, CancellationToken token, ICertificateValidator validator = null);
        NpgsqlConnection Create(PostgresConfiguration configuration, CancellationToken token, ICertificateValidator validator = null);
    }
}
