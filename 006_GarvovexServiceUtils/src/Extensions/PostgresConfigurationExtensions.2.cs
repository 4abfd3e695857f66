/*
 * Merges two Postgres configurations field by field into a new object. The receiver's value wins
 * wherever it is non-null, and the amendment fills the gaps.
 */
using Garvovex.ServiceUtils.Configuration;

namespace Garvovex.ServiceUtils.Extensions
{
    public static class PostgresConfigurationExtensions
    {
	    public static PostgresConfiguration Add(this PostgresConfiguration config, PostgresConfiguration amendmentConfig)
	    {
		    // Example: config {Host null, Port 5433} plus amendment {Host "db", Port 5432} gives
		    // {Host "db", Port 5433}. Neither input is modified. The amendment is read only for
		    // fields that are null in config.
		    return new PostgresConfiguration
		    {
			    Host = config.Host ?? amendmentConfig.Host,
			    Port = config.Port ?? amendmentConfig.Port,
			    Database = config.Database ?? amendmentConfig.Database,
			    Username = config.Username ?? amendmentConfig.Username,
			    Password = config.Password ?? amendmentConfig.Password,
			    Security = config.Security ?? amendmentConfig.Security,
			    ConnectionPoolSize = config.ConnectionPoolSize ?? amendmentConfig.ConnectionPoolSize,
			    ConnectionRetryPolicy = config.ConnectionRetryPolicy ?? amendmentConfig.ConnectionRetryPolicy
		    };
	    }
    }
}
