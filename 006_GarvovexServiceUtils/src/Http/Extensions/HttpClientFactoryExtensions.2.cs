/*
 * Gets a named client from IHttpClientFactory using T's short type name. Two types with the same
 * short name therefore share one configuration.
 */
using System.Net.Http;

namespace Garvovex.ServiceUtils.Http.Extensions
{
    public static class HttpClientFactoryExtensions
    {
        public static HttpClient CreateClient<T>(this IHttpClientFactory factory)
            where T : class
        {
            return factory.CreateClient(typeof(T).Name);
        }
    }
}
