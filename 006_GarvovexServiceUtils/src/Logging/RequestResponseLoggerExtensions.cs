using Microsoft.AspNetCore.Builder;

namespace Garvovex.ServiceUtils.Logging
{
    /// <summary>
    /// Registration helpers for the request and response logging middleware.
    /// </summary>
    public static class RequestResponseLoggerExtensions
    {
        /// <summary>
        /// Logs HTTP request and responses including request/response body.
        /// Note: requires body buffering, because body may be read multiple times, see below:
        /// <example>
        /// app.Use((context, next) =>
        /// {
        ///     context.Request.EnableBuffering();
        ///     return next();
        /// });
        /// </example>
        /// </summary>
        public static IApplicationBuilder UseRequestResponseLogging(this IApplicationBuilder builder)
        {
            // The request logger comes first, so a request is logged before the response
            // middleware starts buffering the rest of the pipeline.
            return builder
                .UseMiddleware<RequestLoggerMiddleware>()
                .UseMiddleware<ResponseLoggerMiddleware>();
        }

        /// <summary>
        /// Logs HTTP requests including request body.
        /// Note: requires body buffering, because body may be read multiple times, see below:
        /// <example>
        /// app.Use((context, next) =>
        /// {
        ///     context.Request.EnableBuffering();
        ///     return next();
        /// });
        /// </example>
        /// </summary>
        public static IApplicationBuilder UseRequestLogging(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<RequestLoggerMiddleware>();
        }

        /// <summary>
        /// Logs HTTP response including response body.
        /// </summary>
        public static IApplicationBuilder UseResponseLogging(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<ResponseLoggerMiddleware>();
        }
    }
}
