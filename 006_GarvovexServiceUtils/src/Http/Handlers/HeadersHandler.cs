/*
 * A terminal HttpClientHandler that adds headers to each outgoing request. A caller-supplied
 * function, given a shared context dictionary, produces those headers just before sending. Because
 * the provider runs on every request, the headers can change between calls as the context changes.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Garvovex.ServiceUtils.Http.Handlers
{
    public class HeadersHandler : HttpClientHandler
    {
        /// <summary>
        /// HttpsClient passes its own Context dictionary here, so entries added to that dictionary
        /// after construction are seen by the provider on later requests.
        /// </summary>
        private readonly IReadOnlyDictionary<string, string> _context;
        
        public HeadersHandler(IReadOnlyDictionary<string, string> context)
        {
            _context = context;
        }
        
        /// <summary>
        /// The setter is public and the getter private, so the provider can be assigned but not
        /// read back from outside.
        /// </summary>
        public Func<IReadOnlyDictionary<string, string>, Dictionary<string, string>> HeaderProvider { private get; set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // When no provider is set, or it returns null, the request is sent with its headers
            // unchanged.
            var newHeaders = HeaderProvider?.Invoke(_context);
            if (newHeaders != null)
            {
                foreach (var key in newHeaders.Keys)
                {
                    // An existing header is removed first so the provider's value replaces it
                    // instead of being appended.
                    if (request.Headers.Contains(key))
                    {
                        request.Headers.Remove(key);
                    }
                    request.Headers.Add(key, newHeaders[key]);
                }
            }
            return base.SendAsync(request, cancellationToken);
        }
    }
}
