/*
 * Turns a PostgresConfiguration into an Npgsql connection string. UseConfig validates the
 * configuration and overlays its non-null values on the current properties. Build starts from
 * ToString and then appends password, pool size and SSL mode parts. ToString itself holds only
 * host, port, database and username.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using Garvovex.ServiceUtils.Configuration;
using Garvovex.ServiceUtils.Logging;
using Garvovex.ServiceUtils.Security.Cryptography;

namespace Garvovex.ServiceUtils.Persistence.Pgsql
{
    public class DbConnectionStringBuilder
    {
        private readonly ILogger<DbConnectionStringBuilder> _logger;
        
        public DbConnectionStringBuilder(PostgresConfiguration config, ILogger<DbConnectionStringBuilder> logger = null)
        {
            _logger = logger ?? LoggingProvider.CreateLogger<DbConnectionStringBuilder>();
            UseConfig(config);
        }

        public string Database { get; set; }

        public ISimpleDataCipher Cipher { get; set; }

        public bool Debug { get; set; }

        public bool SslEnable { get; set; }

        public string Host { get; set; }

        public int? Port { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public int? ConnectionPoolSize { get; set; }

        public DbConnectionStringBuilder UseConfig(PostgresConfiguration config)
        {
            config.Validate();
            // A null config value keeps the previous value. Example: if a second UseConfig has a
            // null Host, the Host from the first call stays.
            Host = config.Host ?? Host;
            Port = config.Port ?? Port;
            Database = config.Database ?? Database;
            Username = config.Username ?? Username;
            Password = config.Password ?? Password;
            ConnectionPoolSize = config.ConnectionPoolSize ?? ConnectionPoolSize;
            // Unlike the fields above, SslEnable is always overwritten by each config.
            SslEnable = config.Security != null && config.Security.Enable;
            return this;
        }

        public string Build()
        {
            // Example: Host db, Port 5432, Database app, Username svc, pool 20 and SSL on give
            // "host=db;port=5432;database=app;username=svc;maximum pool size=20;Ssl Mode=Require",
            // with the password part inserted before the pool size. A null Port yields "port=".
            var connStr = ToString();

            // A null, empty or whitespace-only password adds no password part.
            if (!string.IsNullOrWhiteSpace(Password))
            {
                connStr = $"{connStr};password={GetPassword(Password, Debug)}";
            }

            if (ConnectionPoolSize.HasValue)
            {
                connStr += $";maximum pool size={ConnectionPoolSize}";
            }

            if (!SslEnable)
            {
                return connStr;
            }
            connStr += $";Ssl Mode=Require";

            return connStr;
        }

        public override string ToString() => $"host={Host};port={Port};database={Database};username={Username}";

        private string GetPassword(string password, bool debug)
        {
            // In Debug mode the password is used as plain text.
            if (debug)
            {
                return password;
            }

            // Otherwise the password must be Base64; Convert.FromBase64String throws
            // FormatException if it isn't.
            byte[] data = Convert.FromBase64String(password);
            byte[] pwd;
            
            if (Cipher != null)
            {
                try
                {
                    // If Decrypt returns null, the undecrypted bytes are used.
                    pwd = Cipher?.Decrypt(data) ?? data;
                    // The bytes are read as UTF-16 little-endian (Encoding.Unicode).
                    return Encoding.Unicode.GetString(pwd);
                }
                catch (CryptographicException ex)
                {
                    // A decryption failure is logged with its message and then rethrown.
                    _logger.LogError("Password decryption failed: {message}", ex.Message);
                    throw;
                }                
            }

            // Without a Cipher, the Base64-decoded bytes are read directly as UTF-16.
            return Encoding.Unicode.GetString(data);             
        }
    }
}
