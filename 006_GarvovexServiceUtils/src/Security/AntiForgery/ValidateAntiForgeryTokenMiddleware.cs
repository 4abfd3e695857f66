/*
 * Checks each request before passing it on. The X-Garvovex-XrfKey header and the xrfkey query
 * parameter must both be present and non-blank, and their values must be equal. Otherwise an
 * AntiForgeryException is thrown before the next component runs.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Garvovex.ServiceUtils.Security.AntiForgery;

internal class ValidateAntiForgeryTokenMiddleware
{
    private const string XsrfHeader = "X-Garvovex-XrfKey";
    private const string XsrfQueryParameter = "xrfkey";
    private readonly RequestDelegate _next;

    public ValidateAntiForgeryTokenMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task Invoke(HttpContext context)
    {
        ValidateRequest(context);
            
        // Reached only when validation returned; a thrown exception skips the rest of the
        // pipeline.
        await _next.Invoke(context);
    }

    private static void ValidateRequest(HttpContext context)
    {
        if (context.Request.Headers.TryGetValue(XsrfHeader, out var xrfHeader) &&
            context.Request.Query.TryGetValue(XsrfQueryParameter, out var xrfQueryParam) &&
            !string.IsNullOrWhiteSpace(xrfHeader) &&
            xrfHeader == xrfQueryParam)
        {
            return;
        }

        throw new AntiForgeryException("Anti-forgery validation failed!");
    }
}
