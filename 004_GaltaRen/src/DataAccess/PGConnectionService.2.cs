/*
 * Reads, saves and tests the Postgres connection settings kept in the "Postgres" configuration
 * section. Saving and testing both start from the current section and overwrite host, database,
 * user and port with the caller's values. Both also set the password to its machine-scope
 * encrypted form. Saving hands the result to the configuration modifier, while testing opens a
 * connection through the factory and closes it again.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using GaltaRen.Extensions;
using Garvovex.ServiceUtils.Configuration;
using Garvovex.ServiceUtils.Logging;
using Garvovex.ServiceUtils.Persistence.Pgsql;
using System;
using System.Data;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace GaltaRen.DataAccess
{
    internal class PGConnectionService : IDataConnectionService
    {
        private readonly IDbConnectionFactory _factory;

        private readonly IConfiguration _configuration;

        private readonly IConfigurationModifier _modifier;
        private readonly ILogger _logger;

        public PGConnectionService(IDbConnectionFactory db, IConfiguration cfg, IConfigurationModifier mod)
        {
            _factory = db;
            _configuration = cfg;
            _modifier = mod;
            _logger = LoggingProvider.CreateLogger<PGConnectionService>();
        }

        public async Task<DataConfiguration> GetConnectionConfiguration()
        {
            // The synchronous configuration read runs on a started thread-pool task so callers get
            // an awaitable result.
            var task = new Task<DataConfiguration>(() => _configuration.CreateOrDefault<DataConfiguration>("Postgres"));

            task.Start();

            return await task;
        }

        public async Task<bool> SaveConfiguration(DataConfiguration cfg)
        {
            var postgres = _configuration.CreateOrDefault<PostgresConfiguration>("Postgres");

            postgres.Host = cfg.Host;
            postgres.Database = cfg.Database;
            postgres.Username = cfg.Username;
            // Only the password is encrypted, and a null or empty password becomes an empty string
            // rather than ciphertext.
            postgres.Password = cfg.Password.Encrypt(DataProtectionScope.LocalMachine);
            postgres.Port = cfg.Port;

            return await _modifier.Save("Postgres", postgres);
        }

        public async Task<bool> TestConfiguration(DataConfiguration cfg)
        {
            try
            {
                var postgres = _configuration.CreateOrDefault<PostgresConfiguration>("Postgres");

                postgres.Host = cfg.Host;
                postgres.Database = cfg.Database;
                postgres.Username = cfg.Username;
                postgres.Password = cfg.Password.Encrypt(DataProtectionScope.LocalMachine);
                postgres.Port = cfg.Port;

                // The connection attempt is cancelled after 15 seconds, and that cancellation
                // lands in the catch below.
                var token = new CancellationTokenSource(TimeSpan.FromSeconds(15)).Token;
                var connection = await _factory.ConnectAsync(postgres, token);

                // True only when the connection reports itself fully open; the connection is
                // closed before returning.
                var result = connection.FullState == ConnectionState.Open;

                connection.Close();

                return result;
            }
            catch (Exception e)
            {
                // Every failure, timeouts included, is logged and rethrown as a plain Exception
                // carrying the original message, so callers get an exception rather than false.
                _logger.LogError($"PGConnectionService.TestConfiguration::Failed to connect: {e.Message}");
                throw new Exception($"Failed to connect {e.Message}");
            }
        }
    }
}
