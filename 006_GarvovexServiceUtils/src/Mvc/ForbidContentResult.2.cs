/*
 * MVC content result that returns the given message as body with HTTP status 403.
 */
using Microsoft.AspNetCore.Mvc;
using static Microsoft.AspNetCore.Http.StatusCodes;

namespace Garvovex.ServiceUtils.Mvc
{
    internal class ForbidContentResult : ContentResult
    {
        public ForbidContentResult(string message)
        {
            Content = message;
            StatusCode = Status403Forbidden;
        }
    }
}
