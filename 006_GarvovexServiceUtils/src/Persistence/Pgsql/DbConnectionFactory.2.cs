/*
 * Creates NpgsqlConnection objects from a PostgresConfiguration. Create builds the connection
 * string through DbConnectionStringBuilder, passing on Cipher and Debug. When security is enabled
 * and a validator exists, it attaches a certificate callback. ConnectAsync calls Create once and
 * then opens the result under a retry policy built from the configuration, or a no-op policy when
 * none is set. Both methods overwrite the stored configuration, validator and ConnectionString, so
 * these reflect the most recent call.
 */
using System;
using System.Data.Common;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Npgsql;
using Polly;
using Garvovex.ServiceUtils.Configuration;
using Garvovex.ServiceUtils.Persistence.Configuration;
using Garvovex.ServiceUtils.Security.Certificates;
using Garvovex.ServiceUtils.Security.Cryptography;
using Garvovex.ServiceUtils.Services;

namespace Garvovex.ServiceUtils.Persistence.Pgsql
{
    public partial class DbConnectionFactory : IDbConnectionFactory
    {
        private readonly CertificatesProviderService _certificateProvider;

        private readonly ILogger<DbConnectionFactory> _logger;

        private readonly ILogger<DbConnectionStringBuilder> _buildLogger;

        private PostgresConfiguration _configuration;

        private ICertificateValidator _validator;

        public DbConnectionFactory(CertificatesProviderService certificateProvider, ILoggerFactory loggerFactory)
            : this(loggerFactory)
        {
            _certificateProvider = certificateProvider;
        }

        public DbConnectionFactory(ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.CreateLogger<DbConnectionFactory>();
            _buildLogger = loggerFactory.CreateLogger<DbConnectionStringBuilder>();
        }

        /// <summary>
        /// Write-only. Passed to each builder to decrypt the stored password.
        /// </summary>
        public ISimpleDataCipher Cipher { private get; set; }

        /// <summary>
        /// Write-only. When true, the builder uses the password as given instead of decoding it.
        /// </summary>
        public bool Debug { private get; set; }

        /// <summary>
        /// Set by each Create call to the built string, which includes the password part.
        /// </summary>
        public string ConnectionString { get; private set; }

        public async Task<NpgsqlConnection> ConnectAsync(PostgresConfiguration configuration, CancellationToken token, ICertificateValidator validator = null)
        {
            _configuration = configuration;
            // With no retry policy configured, the no-op policy makes one attempt, and its failure
            // reaches the caller.
            IAsyncPolicy<NpgsqlConnection> policy = configuration.ConnectionRetryPolicy is null
                ? (IAsyncPolicy<NpgsqlConnection>)Policy.NoOpAsync<NpgsqlConnection>()
                : ConnectionRetryPolicy.Create(
                    configuration.ConnectionRetryPolicy.MaxRetries,
                    configuration.ConnectionRetryPolicy.RetryTimeMs,
                    (retryCount, maxRetries, exception )=> _logger.LogInformation("Retry attempt: {retryCount}/{maxRetries}. Previous result: {result}.",retryCount,maxRetries, exception.Message));

            var handler = new DbConnectionHandler(policy);
            // Create runs once, so each retry reopens the same connection object.
            return await handler.ConnectAsync(Create(configuration, token, validator), token);
        }

        public NpgsqlConnection Create(PostgresConfiguration configuration, CancellationToken token, ICertificateValidator validator = null)
        {            
            _configuration = configuration;
            var connectionStringBuilder = new DbConnectionStringBuilder(configuration, _buildLogger) { Cipher = Cipher, Debug = Debug };
            ConnectionString = connectionStringBuilder.Build();

            // A passed validator wins; otherwise GetCertificateValidator supplies one, which may
            // be null.
            var currentValidator = validator ?? GetCertificateValidator();
            _validator = currentValidator;
            // Without a validator, no callback is set and Npgsql's own validation applies.
            if (currentValidator is null)
            {
                return new NpgsqlConnection(ConnectionString);
            }
            
            // The callback is attached only when Security.Enable is true. Otherwise the validator
            // is kept in _validator but not used by this connection.
            if (_configuration.Security != null && _configuration.Security.Enable)
            {
                return new NpgsqlConnection(ConnectionString)
                {
                    UserCertificateValidationCallback = (_, cert, chain, errors) => currentValidator.Validate(cert, chain, errors)
                };
            }

            return new NpgsqlConnection(ConnectionString);
        }        
    }
}
