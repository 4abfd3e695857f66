/*
 * Offers two ways to get an Npgsql connection from PostgresConfiguration: ConnectAsync
 * asynchronously and Create synchronously. Both take an optional cancellation token and an
 * optional certificate validator, defaulting to none when omitted.
 */
using Npgsql;
using Garvovex.ServiceUtils.Configuration;
using Garvovex.ServiceUtils.Security.Certificates;
using System.Threading.Tasks;
using System.Threading;

namespace Garvovex.ServiceUtils.Persistence.Pgsql
{
    /// <summary>
    /// Creates direct connection to database.
    /// </summary>
    public interface IDbConnectionFactory
    {
        Task<NpgsqlConnection> ConnectAsync(PostgresConfiguration configuration, CancellationToken cancellationToken = default, ICertificateValidator validator = null);

        NpgsqlConnection Create(PostgresConfiguration configuration, CancellationToken cancellationToken = default, ICertificateValidator validator = null);
    }
}
