/*
 * Adds headers to a client's default request headers, replacing any header that already has the
 * same name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace Garvovex.ServiceUtils.Http.Extensions;

public static class HttpClientHeadersExtensions
{
	public static HttpClient AddHeaders(
		this HttpClient client,
		IDictionary<string, string>? headers)
	{
		var clientHeaders = client.DefaultRequestHeaders;
		if (headers != null) 
		{	
			foreach(var header in headers) 
			{
				// Removing the header first makes the new value overwrite the old one instead of
				// being appended to it.
				if (clientHeaders.Contains(header.Key))
				{
					//Request headers will never specify multiple values.
					clientHeaders.Remove(header.Key);
				}
				clientHeaders.Add(header.Key, header.Value);
			}
		}
		return client;
	}
}
