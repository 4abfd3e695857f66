/*
 * Joins the direct children of a configuration section into key=value pairs separated by
 * semicolons, with each key's first letter lowercased. For example, Host=db and Port=5432 become
 * "host=db;port=5432".
 */
using Microsoft.Extensions.Configuration;
using System;
using System.Linq;

namespace Garvovex.ServiceUtils.Configuration;

public class ConnectionStringBuilder
{
	public ConnectionStringBuilder(
		IConfiguration? config,
		Func<string, string, string?>? valuePreProcessor = null)
	{
		this.ConnectionString = config == null ? null :
			string.Join( ";", config
				.GetChildren()
				.Select(kp => valuePreProcessor == null ? (dynamic)kp : new {kp.Key, Value = valuePreProcessor.Invoke(kp.Key, kp.Value)})
				.Select(kp => $"{char.ToLowerInvariant( kp.Key[ 0 ] )}{kp.Key.Substring( 1 )}={kp.Value}" ) );
	}

	public string? ConnectionString {get;}
}
