/*
 * Turns a PostgresConfiguration into an Npgsql connection. The string builder produces the
 * connection string, decrypting the password unless Debug is set. A certificate validator is
 * attached when one is available and security is enabled. ConnectAsync wraps Create in the
 * configured retry policy and opens the result. ConnectionString holds the string from the most
 * recent Create call.
 */
using System.Data.Common;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;
using Npgsql;
using Polly;
using Garvovex.ServiceUtils.Configuration;
using Garvovex.ServiceUtils.Persistence.Configuration;
using Garvovex.ServiceUtils.Security.Certificates;
using Garvovex.ServiceUtils.Security.Cryptography;
using Garvovex.ServiceUtils.Services;

namespace Garvovex.ServiceUtils.Persistence.Pgsql;

public partial class DbConnectionFactory(CertificatesProviderService certificateProvider, ILoggerFactory loggerFactory)
    : IDbConnectionFactory {
    private readonly CertificatesProviderService _certificateProvider = certificateProvider;
    private readonly ILogger<DbConnectionFactory> _logger = loggerFactory.CreateLogger<DbConnectionFactory>();
    private readonly ILogger<DbConnectionStringBuilder> _buildLogger = loggerFactory.CreateLogger<DbConnectionStringBuilder>();
    private PostgresConfiguration _configuration;

    public DbConnectionFactory(ILoggerFactory loggerFactory) : this(null, loggerFactory) {
    }

    /// <summary>
    /// Write-only; copied onto each string builder to decrypt the configured password.
    /// </summary>
    public ISimpleDataCipher? Cipher { private get; set; }
    /// <summary>
    /// When true, the configured password is used as plain text instead of being Base64-decoded and
    /// decrypted.
    /// </summary>
    public bool Debug { private get; set; }

    public async Task<NpgsqlConnection> ConnectAsync(PostgresConfiguration configuration, CancellationToken cancellationToken = default, ICertificateValidator validator = null) {
        // Without retry settings, a no-op policy opens once and lets the first failure propagate.
        IAsyncPolicy<NpgsqlConnection> policy = configuration.ConnectionRetryPolicy != null
            ? ConnectionRetryPolicy.Create(configuration.ConnectionRetryPolicy.MaxRetries, configuration.ConnectionRetryPolicy.RetryTimeMs,
                (retryCount, maxRetries, exception) => _logger.LogInformation(
                    "Retry attempt: {retryCount}/{maxRetries}. Previous result: {result}.", retryCount, maxRetries, exception.Message))
            : Policy.NoOpAsync<NpgsqlConnection>();

        DbConnectionHandler dbConnectionHandler = new(policy);

        // Create runs once; every retry reopens the same connection object.
        return await dbConnectionHandler.ConnectAsync(Create(configuration, cancellationToken, validator), cancellationToken);
    }

    public NpgsqlConnection Create(PostgresConfiguration configuration, CancellationToken cancellationToken = default, ICertificateValidator validator = null) {
        _configuration = configuration;

        DbConnectionStringBuilder dbConnectionStringBuilder = new(configuration, _buildLogger) {
            Cipher = Cipher,
            Debug = Debug
        };

        ConnectionString = dbConnectionStringBuilder.Build();

        // An explicit validator takes precedence; otherwise GetCertificateValidator may return one
        // or null.
        ICertificateValidator? currentValidator = validator ?? GetCertificateValidator();
        if (currentValidator == null) {
            return new NpgsqlConnection(ConnectionString);
        }

        // The validator is attached only when security is enabled; otherwise Npgsql's default
        // certificate handling applies.
        if (_configuration.Security is { Enable: true }) {
            return new NpgsqlConnection(ConnectionString) {
                UserCertificateValidationCallback = (_, cert, chain, errors) => currentValidator.Validate(cert, chain, errors)
            };
        }

        return new NpgsqlConnection(ConnectionString);
    }

    public string ConnectionString { get; private set; }
}
