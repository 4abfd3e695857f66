/*
 * Reads, saves and tests the Postgres connection settings kept in the "Postgres" configuration
 * section. Save and test both start from the current section and overlay host, database, user,
 * password and port from the given settings. The password is encrypted with machine scope before
 * being saved or handed to the connection factory.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Npgsql;
using GaltaRen.DataAccess;
using GaltaRen.Extensions;
using Garvovex.ServiceUtils.Configuration;
using Garvovex.ServiceUtils.Logging;
using Garvovex.ServiceUtils.Persistence.Pgsql;
using Garvovex.ServiceUtils.Security.Certificates;

namespace GaltaRen.DataAccess
{
    internal class PGConnectionService : IDataConnectionService
    {
        readonly IDbConnectionFactory _factory;
        readonly IConfiguration _configuration;
        readonly IConfigurationModifier _modifier;
        readonly ILogger _logger;

        public PGConnectionService(IDbConnectionFactory db, IConfiguration cfg, IConfigurationModifier mod)
        {
            _factory = db;
            _configuration = cfg;
            _modifier = mod;
            _logger = LoggingProvider.CreateLogger<PGConnectionService>();
        }

        public async Task<DataConfiguration> GetConnectionConfiguration()
        {
            // The configuration binding runs on a thread-pool task; a missing section yields a
            // new, empty DataConfiguration.
            var task = new Task<DataConfiguration>(() => _configuration.CreateOrDefault<DataConfiguration>("Postgres", new DataConfiguration()));
            task.Start();
            return await task;
        }

        public async Task<bool> SaveConfiguration(DataConfiguration cfg)
        {
            // Fields of the stored section not copied below keep their current values.
            var pgConfig = _configuration.CreateOrDefault<PostgresConfiguration>("Postgres", new PostgresConfiguration());
            pgConfig.Host = cfg.Host;
            pgConfig.Database = cfg.Database;
            pgConfig.Username = cfg.Username;
            // Machine scope passes no entropy to Encrypt, so any process on the same machine can
            // decrypt it; an empty or null password becomes an empty string.
            pgConfig.Password = cfg.Password.Encrypt(System.Security.Cryptography.DataProtectionScope.LocalMachine);
            pgConfig.Port = cfg.Port;

            // The result is whatever IConfigurationModifier reports for writing the section.
            return await _modifier.Save("Postgres", pgConfig);
        }

        public async Task<bool> TestConfiguration(DataConfiguration cfg)
        {
            try
            {
                var pgConfig = _configuration.CreateOrDefault<PostgresConfiguration>("Postgres", new PostgresConfiguration());
                pgConfig.Host = cfg.Host;
                pgConfig.Database = cfg.Database;
                pgConfig.Username = cfg.Username;
                pgConfig.Password = cfg.Password.Encrypt(System.Security.Cryptography.DataProtectionScope.LocalMachine);
                pgConfig.Port = cfg.Port;

                // The token cancels the connection attempt after 15 seconds, which surfaces as an
                // exception caught below.
                NpgsqlConnection connection = await _factory.ConnectAsync(pgConfig, 
                    cancellationToken: new CancellationTokenSource(TimeSpan.FromSeconds(15)).Token);
                // Success means the connection reached Open; it is closed right after, so the test
                // leaves no connection behind.
                var success = connection.FullState == System.Data.ConnectionState.Open;
                connection.Close();
                return success;
            }
            catch (Exception ex)
            {
                _logger.LogError($"PGConnectionService.TestConfiguration::Failed to connect: {ex.Message}");
                // Every failure, timeouts included, is logged and rethrown as a plain Exception
                // that carries only the message.
                throw new Exception($"Failed to connect {ex.Message}");
            }
        }
    }
}
