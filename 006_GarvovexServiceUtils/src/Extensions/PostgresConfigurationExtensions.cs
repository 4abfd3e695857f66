/*
 * Merges two Postgres settings objects field by field into a new object. Neither input is changed.
 */
using Garvovex.ServiceUtils.Configuration;

namespace Garvovex.ServiceUtils.Extensions;

public static class PostgresConfigurationExtensions
{
	public static PostgresConfiguration Add(
		this PostgresConfiguration config,
		PostgresConfiguration amendmentConfig)
	{
		// The receiver's values win, and the amendment only fills fields that are null on the
		// receiver. For example, a null Host with an amendment Host of "db" gives "db".
		return new PostgresConfiguration
		{
			Host = config.Host ?? amendmentConfig.Host,
			Port = config.Port ?? amendmentConfig.Port,
			Database = config.Database ?? amendmentConfig.Database,
			Username = config.Username ?? amendmentConfig.Username,
			Password = config.Password ?? amendmentConfig.Password,
			Security = config.Security ?? amendmentConfig.Security,
			ConnectionPoolSize = config.ConnectionPoolSize ?? amendmentConfig.ConnectionPoolSize,
			ConnectionRetryPolicy = config.ConnectionRetryPolicy ?? amendmentConfig.ConnectionRetryPolicy,
		};
	}
}
