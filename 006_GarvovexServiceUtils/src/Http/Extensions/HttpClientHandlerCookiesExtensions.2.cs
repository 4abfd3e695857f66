/*
 * Attaches a fixed set of cookies to a handler, all scoped to one URL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;

namespace Garvovex.ServiceUtils.Http.Extensions
{
    public static class HttpClientHandlerCookiesExtensions
    {
        public static HttpClientHandler AddCookies(this HttpClientHandler handler, ICollection<Cookie> cookies, string url)
        {
            // Null or empty cookies, or a blank URL, leave the handler untouched.
            if (cookies == null || !cookies.Any() || string.IsNullOrWhiteSpace(url))
            {
                return handler;
            }
            var container = new CookieContainer(cookies.Count);
            // Every cookie is registered against this single URI. A malformed URL throws
            // UriFormatException here.
            var uri = new Uri(url);
            foreach (var cookie in cookies)
            {
                container.Add(uri, cookie);
            }

            // Any cookie container the handler already had is replaced, not merged.
            handler.UseCookies = true;
            handler.CookieContainer = container;
            return handler;
        }
    }
}
