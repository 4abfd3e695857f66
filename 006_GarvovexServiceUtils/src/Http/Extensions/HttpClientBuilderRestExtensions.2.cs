/*
 * JSON-oriented client setup, available either as deferred builder steps or as direct calls on an
 * existing HttpClient. The builder variants only register configurators, and those run when
 * HttpClientBuilder.Build creates the client.
 */
using System.Net.Http;
using System.Net.Http.Headers;

namespace Garvovex.ServiceUtils.Http.Extensions
{
    public static class HttpClientBuilderRestExtensions
    {
        private const string ApplicationJson = "application/json";

        /// <summary>
        /// The same header value instances are shared by every client these methods configure.
        /// </summary>
        private static readonly MediaTypeWithQualityHeaderValue ApplicationJsonHeader
            = new MediaTypeWithQualityHeaderValue(ApplicationJson);

        private static readonly StringWithQualityHeaderValue GzipHeader = new StringWithQualityHeaderValue("gzip");
        private static readonly StringWithQualityHeaderValue DefaultLanguageHeader = new StringWithQualityHeaderValue("en-US");

        /// <summary>
        /// Nothing is applied yet. The URL is captured and set on the client during Build.
        /// </summary>
        public static HttpClientBuilder SetBaseAddress(this HttpClientBuilder builder, string url)
        {
            return builder.AddClientConfigurator(client => SetBaseAddress(client, url));
        }

        public static HttpClientBuilder SetDefaultHeaders(this HttpClientBuilder builder)
        {
            return builder.AddClientConfigurator(SetDefaultHeaders);
        }

        public static HttpClient SetBaseAddress(this HttpClient client, string url)
        {
            client.BaseAddress = new System.UriBuilder(url + (url.EndsWith("/") ? string.Empty : "/")).Uri;
            return client;
        }

        /// <summary>
        /// These collections append, so calling this twice on one client repeats each value.
        /// </summary>
        public static HttpClient SetDefaultHeaders(this HttpClient client)
        {
            client.DefaultRequestHeaders.Accept.Add(ApplicationJsonHeader);
            client.DefaultRequestHeaders.AcceptEncoding.Add(GzipHeader);
            client.DefaultRequestHeaders.AcceptLanguage.Add(DefaultLanguageHeader);
            return client;
        }
    }
}
