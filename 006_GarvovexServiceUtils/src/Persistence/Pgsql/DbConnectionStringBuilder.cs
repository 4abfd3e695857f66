/*
 * Assembles an Npgsql key=value connection string from a PostgresConfiguration. UseConfig overlays
 * non-null config values on the current properties, so a second call keeps earlier values that the
 * new config leaves null. Build appends password, pool size and SSL mode to the ToString form,
 * which never includes the password and can be logged.
 */
using System;
using System.Text;
using Microsoft.Extensions.Logging;
using Npgsql;
using Garvovex.ServiceUtils.Configuration;
using Garvovex.ServiceUtils.Logging;
using Garvovex.ServiceUtils.Security.Cryptography;

namespace Garvovex.ServiceUtils.Persistence.Pgsql;

public class DbConnectionStringBuilder {
    private readonly ILogger<DbConnectionStringBuilder> _logger;
    
    public DbConnectionStringBuilder(PostgresConfiguration config, ILogger<DbConnectionStringBuilder> logger = null) {
        _logger = logger ?? LoggingProvider.CreateLogger<DbConnectionStringBuilder>();
        UseConfig(config);
    }

    public string? Database { get; set; }

    public ISimpleDataCipher? Cipher { get; set; }
    public bool Debug { get; set; }
    public bool SslEnable { get; set; }
    public string? Host { get; set; }
    public int? Port { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
    public int? ConnectionPoolSize { get; set; }

    public DbConnectionStringBuilder UseConfig(PostgresConfiguration config) {
        config.Validate();

        Host = config.Host ?? Host;
        Port = config.Port ?? Port;
        Database = config.Database ?? Database;
        Username = config.Username ?? Username;
        Password = config.Password ?? Password;
        ConnectionPoolSize = config.ConnectionPoolSize ?? ConnectionPoolSize;
        // Unlike the other fields, SSL is recomputed on every call, so a config without Security
        // turns it off.
        SslEnable = config.Security is { Enable: true };

        return this;
    }

    public string Build() {
        // For example, Host db, Port 5432, pool 20 and SSL give
        // "host=db;port=5432;database=…;username=…;password=…;maximum pool size=20;Ssl
        // Mode=Require".
        string connectionString = ToString();

        if (!string.IsNullOrWhiteSpace(Password)) {
            connectionString += ";password=" + GetPassword(Password, Debug);
        }

        if (ConnectionPoolSize != null) {
            connectionString += $";maximum pool size={ConnectionPoolSize}";
        }

        if (!SslEnable) {
            return connectionString;
        }

        connectionString += ";Ssl Mode=Require";
        return connectionString;
    }

    public override string ToString() {
        return $"host={Host};port={Port};database={Database};username={Username}";
    }

    private string GetPassword(string password, bool debug) {
        if (debug) {
            return password;
        }

        // Outside debug mode the password must be Base64; invalid text throws FormatException
        // before the try, so it is not logged here.
        byte[] data = Convert.FromBase64String(password);
        byte[] dataDecrypted;
        try {
            // With no Cipher the decoded bytes are used as they are; either way they are read as
            // UTF-16 (Encoding.Unicode).
            dataDecrypted = Cipher?.Decrypt(data) ?? data;
            return Encoding.Unicode.GetString(dataDecrypted);
        }
        catch (System.Security.Cryptography.CryptographicException ex) {
            // Only the exception message is logged, and the exception is rethrown to the caller of
            // Build.
            _logger.LogError("Password decryption failed: {message}", ex.Message);
            throw;
        }
    }
}
