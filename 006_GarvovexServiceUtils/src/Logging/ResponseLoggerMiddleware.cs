/*
 * Middleware that logs each response at Trace level together with its body. Invoke buffers the
 * response by replacing Response.Body with a MemoryStream before calling the next middleware. It
 * then reads the buffer, logs status, size and headers, copies the buffer to the real stream, and
 * restores the real stream in a finally block.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Serilog.Context;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Garvovex.ServiceUtils.Logging
{
    /// <summary>
    /// Performant response logging middleware.
    /// </summary>
    public class ResponseLoggerMiddleware
    {
        /// <summary>
        /// Caps the logged characters. The cap is checked before each read, so the string may pass
        /// it by less than one buffer, and the full buffered body is still sent.
        /// </summary>
        private static readonly int MaxReadSize = 1024 * 1024; // 1 MB
        private static readonly int ReadBufferSize = 4098; // 4 KB

        private static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Newtonsoft.Json.Formatting.Indented,
        };

        private readonly RequestDelegate _next;
        private readonly ILogger<ResponseLoggerMiddleware> _logger;

        public ResponseLoggerMiddleware(RequestDelegate next, ILogger<ResponseLoggerMiddleware> logger)
        {
            _next = next;
            _logger = logger;
        }

        public async Task Invoke(HttpContext context)
        {
            var bodyStream = context.Response.Body;
            
            // Everything written downstream lands here, so nothing reaches the client until the
            // copy below.
            context.Response.Body = new MemoryStream();
            
            try
            {
                await _next(context);

                var responseBody = await ReadBodyAsString(context);
                LogResponse(context, responseBody);

                // If the next middleware throws, this copy and the log are skipped, so the
                // buffered output is never sent.
                await context.Response.Body.CopyToAsync(bodyStream);
            }
            finally
            {
                context.Response.Body = bodyStream;
            }
        }

        private static async Task<string> ReadBodyAsString(HttpContext context)
        {
            context.Response.Body.Seek(0, SeekOrigin.Begin);
            
            var body = new StringBuilder();

            char[] buffer = new char[ReadBufferSize];
            var reader = new StreamReader(context.Response.Body);
            while (body.Length < MaxReadSize)
            {
                var numRead = await reader.ReadAsync(buffer, 0, ReadBufferSize);
                if (numRead <= 0)
                    break;

                body.Append(new string(buffer, 0, numRead));
            }

            // Rewinding again is required. Without it, CopyToAsync would start where reading
            // stopped and send nothing, or only the rest.
            context.Response.Body.Seek(0, SeekOrigin.Begin);

            return body.ToString();
        }

        private void LogResponse(HttpContext context, string responseBody)
        {
            var response = new
            {
                StatusCode = context.Response.StatusCode,
                ContentSize = context.Response.ContentLength ?? responseBody.Length,
                Headers = context.Response.Headers.ToDictionary(kv => kv.Key, kv => string.Join("; ", kv.Value))
            };

            var url = context.Request.GetDisplayUrl();

            using (LogContext.PushProperty("response", JsonConvert.SerializeObject(response, SerializerSettings)))
            using (LogContext.PushProperty("response_body", responseBody))
            {
                _logger.LogTrace("<- {method} {url}", context.Request.Method, url);
            }
        }
    }
}
