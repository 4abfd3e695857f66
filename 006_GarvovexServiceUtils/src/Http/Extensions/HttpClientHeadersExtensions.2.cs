/*
 * Sets default request headers on a client, where each supplied key replaces any existing value. A
 * null dictionary changes nothing.
 */
using System.Collections.Generic;
using System.Net.Http;

namespace Garvovex.ServiceUtils.Http.Extensions
{
    public static class HttpClientHeadersExtensions
    {
        public static HttpClient AddHeaders(this HttpClient client, IDictionary<string, string> headers)
        {
            var defaultHeaders = client.DefaultRequestHeaders;
            if (headers != null)
            {
                foreach (var key in headers.Keys)
                {
                    // Removing first makes the new value replace the old one, because Add would
                    // otherwise append a second value. Names that are not valid request headers
                    // throw from Add.
                    if (defaultHeaders.Contains(key))
                    {
                        defaultHeaders.Remove(key);
                    }
                    defaultHeaders.Add(key, headers[key]);
                }
            }

            return client;
        }
    }
}
