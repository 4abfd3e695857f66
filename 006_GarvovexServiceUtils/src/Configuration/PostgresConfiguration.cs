/*
 * Bindable PostgreSQL settings. Port and pool size are nullable, so an absent key stays distinct
 * from zero. TLS and retry settings are nested objects.
 */
namespace Garvovex.ServiceUtils.Configuration
{
    public class PostgresConfiguration
    {
        public string Host { get; set; }

        public int? Port { get; set; }

        public string Database { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public int? ConnectionPoolSize { get; set; }

        public SecurityConfiguration Security { get; set; }

        public RetryPolicyConfiguration ConnectionRetryPolicy { get; set; }
    }
}
