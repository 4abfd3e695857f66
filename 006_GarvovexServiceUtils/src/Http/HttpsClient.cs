/*
 * Builds a ready-made REST client in a single call. Requests first pass through a retry handler,
 * then through HeadersHandler, which both adds per-request headers and performs the actual send.
 * TLS 1.2, decompression, optional client certificate, server validation callback and cookies are
 * all set on that handler. On the client side, the factory sets a slash-terminated base address,
 * JSON, gzip and en-US defaults, any extra fixed headers and an optional timeout. The Context
 * dictionary is shared with HeadersHandler so the header provider can read values set after
 * creation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using Garvovex.ServiceUtils.Http.Extensions;
using Garvovex.ServiceUtils.Http.Handlers;
using Garvovex.ServiceUtils.Security.Certificates;
using Polly;
using X509Certificate = System.Security.Cryptography.X509Certificates.X509Certificate;

namespace Garvovex.ServiceUtils.Http
{
    [Obsolete("Use HttpClientBuilder instead")]
    public class HttpsClient : HttpClient
    {
        /// <summary>
        /// Media type used for the default Accept header.
        /// </summary>
        public const string ApplicationJson = "application/json";

        private static readonly MediaTypeWithQualityHeaderValue ApplicationJsonHeader = new MediaTypeWithQualityHeaderValue(ApplicationJson);

        private static readonly StringWithQualityHeaderValue GzipHeader = new StringWithQualityHeaderValue("gzip");
        private static readonly StringWithQualityHeaderValue DefaultLanguageHeader = new StringWithQualityHeaderValue("en-US");

        public HttpsClient(HttpMessageHandler handler)
            : base(handler)
        {
        }

        /// <summary>
        /// The same dictionary instance HeadersHandler was given. Entries written here are passed
        /// to the header provider on every following request.
        /// </summary>
        public IDictionary<string, string> Context { get; private set; }

        public static HttpsClient CreateRestClient(string url,
            Func<string, X509Certificate> certificateProvider,
            Func<IReadOnlyDictionary<string, string>, Dictionary<string, string>> headerProvider,
            IDictionary<string, string> headers,
            IAsyncPolicy<HttpResponseMessage> retryPolicy = null)
        {
            // This shorter form has no server certificate validator, no cookies and no timeout,
            // and it defaults to no retry policy.
            return CreateRestClient(url, certificateProvider, null, headerProvider, headers, null, retryPolicy, null);
        }

        public static HttpsClient CreateRestClient(string url,
            Func<string, X509Certificate> certificateProvider,
            ICertificateValidator serverCertificateValidator,
            Func<IReadOnlyDictionary<string, string>, Dictionary<string, string>> headerProvider,
            IDictionary<string, string> headers,
            IEnumerable<Cookie> cookies,
            IAsyncPolicy<HttpResponseMessage> retryPolicy = null,
            TimeSpan? timeoutInSeconds = null)
        {

            var context = new Dictionary<string, string>();
            // HeadersHandler is the transport itself, not a wrapper. The retry handler created
            // below is its only outer layer.
            var handler = new HeadersHandler(context)
            {
                SslProtocols = System.Security.Authentication.SslProtocols.Tls12,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                HeaderProvider = headerProvider,
            };
            if (certificateProvider != null)
            {
                handler.ClientCertificateOptions = ClientCertificateOption.Manual;
                // The certificate provider is called once, with the URL, while the client is being
                // built.
                handler.ClientCertificates.Add(certificateProvider(url));
            }
            if (serverCertificateValidator != null)
            {
                // The validator's return value decides whether the server certificate is accepted.
                handler.ServerCertificateCustomValidationCallback =
                    (message, cert, chain, errors) => serverCertificateValidator.Validate(message, cert, new X509ChainWrapper(chain), errors);
            }
            // The cookies are copied to an array. A null list stays null, and AddCookies treats
            // that as nothing to add.
            handler.AddCookies(cookies?.ToArray(), url);
            // Without a policy, a no-op policy is used, so each request is sent exactly once.
            var retryHandler = new RetryHandler(retryPolicy ?? Policy.NoOpAsync<HttpResponseMessage>()) { InnerHandler = handler };

            // A trailing slash is appended when missing so relative paths append to the base path,
            // the same rule as SetBaseAddress.
            var httpClient = new HttpsClient(retryHandler)
            {
                BaseAddress = new UriBuilder(url + (url.EndsWith("/") ? string.Empty : "/")).Uri,
                DefaultRequestHeaders =
                {
                    Accept = { ApplicationJsonHeader },
                    AcceptEncoding = { GzipHeader },
                    AcceptLanguage = { DefaultLanguageHeader }
                },
                Context = context,
            };

            if (headers != null)
            {
                foreach (var key in headers.Keys)
                {
                    // This appends rather than replaces, so a key such as Accept ends up with a
                    // second value next to the default. Invalid request header names throw.
                    httpClient.DefaultRequestHeaders.Add(key, headers[key]);
                }
            }
            // The TimeSpan is assigned as given. When it is null, HttpClient's default timeout
            // stays in place.
            if (timeoutInSeconds.HasValue)
            {
                httpClient.Timeout = timeoutInSeconds.Value;
            }
            
            return httpClient;
        }
    }
}
