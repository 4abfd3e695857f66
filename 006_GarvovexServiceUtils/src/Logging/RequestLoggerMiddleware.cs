/*
 * ASP.NET Core middleware that logs each incoming request at Trace level before passing it on.
 * Invoke reads the body into a string, which also swaps Request.Body for an in-memory copy rewound
 * to the start. It then logs the request metadata and body as Serilog context properties, calls
 * the next middleware and puts the original body stream back.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Serilog.Context;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Garvovex.ServiceUtils.Logging
{
    /// <summary>
    /// Performant request logging middleware.
    /// </summary>
    public class RequestLoggerMiddleware
    {
        /// <summary>
        /// Caps the logged text in characters. The cap is checked before each read, so the text can
        /// exceed it by less than one buffer, and the whole body is still copied into memory.
        /// </summary>
        private static readonly int MaxReadSize = 1024 * 1024; // 1 MB
        private static readonly int ReadBufferSize = 4096; // 4 KB

        /// <summary>
        /// Matched case-insensitively; the values of these headers are logged as "[redacted]".
        /// </summary>
        private static readonly HashSet<string> RedactedHeaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Authorization",
            "Proxy-Authorization",
            "Cookie",
        };

        /// <summary>
        /// Null members, such as a missing ContentType, are left out of the logged JSON.
        /// </summary>
        private static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Newtonsoft.Json.Formatting.Indented,
        };

        private readonly RequestDelegate _next;
        private readonly ILogger<RequestLoggerMiddleware> _logger;

        public RequestLoggerMiddleware(RequestDelegate next, ILogger<RequestLoggerMiddleware> logger)
        {
            _next = next;
            _logger = logger;
        }

        public async Task Invoke(HttpContext context)
        {
            var originalBody = context.Request.Body;

            // The body is read even when Trace is disabled, because the read happens before the
            // log call is filtered.
            var body = await ReadBodyAsString(context);
            LogRequest(context, body);

            await _next(context);

            // Reached only when the next middleware completes; an exception skips this restore.
            context.Request.Body = originalBody;
        }

        private static async Task<string> ReadBodyAsString(HttpContext context)
        {
            // With no Content-Length (for example a chunked body) or a zero length, no body is
            // read or logged and Request.Body is left alone.
            if (context.Request.ContentLength == null || context.Request.ContentLength == 0)
                return string.Empty;

            var requestBodyStream = new MemoryStream();
            await context.Request.Body.CopyToAsync(requestBodyStream);
            requestBodyStream.Seek(0, SeekOrigin.Begin);

            var body = new StringBuilder();

            char[] buffer = new char[ReadBufferSize];
            var reader = new StreamReader(requestBodyStream);
            while (body.Length < MaxReadSize)
            {
                var numRead = await reader.ReadAsync(buffer, 0, ReadBufferSize);
                if (numRead <= 0)
                    break;

                body.Append(new string(buffer, 0, numRead));
            }

            // Rewinding and swapping in the copy lets later middleware read the body from the
            // start.
            requestBodyStream.Seek(0, SeekOrigin.Begin);
            context.Request.Body = requestBodyStream;

            return body.ToString();
        }

        private void LogRequest(HttpContext context, string body)
        {
            var request = new
            {
                context.Request.Method,
                context.Request.Scheme,
                Host = context.Request.Host.Value,
                context.Request.Path,
                QueryString = context.Request.QueryString.Value,
                context.Request.Protocol,
                Headers = context.Request.Headers.ToDictionary(kv => kv.Key, kv => RedactedHeaders.Contains(kv.Key) ? "[redacted]" : string.Join("; ", kv.Value)),
                Cookies = context.Request.Cookies.ToDictionary(kv => kv.Key, kv => "[redacted]"),
                ContentSize = context.Request.ContentLength.GetValueOrDefault(),
                ContentType = context.Request.ContentType,
            };

            var url = context.Request.GetDisplayUrl();

            // These properties reach the output only if the logger enriches from LogContext, and
            // only for the event written inside this scope.
            using (LogContext.PushProperty("request", JsonConvert.SerializeObject(request, SerializerSettings)))
            using (LogContext.PushProperty("request_body", body))
            {
                _logger.LogTrace("-> {method} {url}", context.Request.Method, url);
            }
        }
    }
}
