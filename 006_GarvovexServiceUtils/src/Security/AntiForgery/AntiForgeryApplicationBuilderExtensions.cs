/*
 * Adds ValidateAntiForgeryTokenMiddleware to the pipeline; every request passing this point must
 * carry a matching anti-forgery key.
 */
using System;
using Microsoft.AspNetCore.Builder;

namespace Garvovex.ServiceUtils.Security.AntiForgery;

public static class AntiForgeryApplicationBuilderExtensions
{
    public static IApplicationBuilder UseAntiForgeryTokens(this IApplicationBuilder app)
    {
        return app.UseMiddleware<ValidateAntiForgeryTokenMiddleware>(Array.Empty<object>());
    }
}
