/*
 * MVC object result that sends its value with HTTP status 409.
 */
using Microsoft.AspNetCore.Mvc;
using static Microsoft.AspNetCore.Http.StatusCodes;

namespace Garvovex.ServiceUtils.Mvc
{
    public class ConflictObjectResult : ObjectResult
    {
        public ConflictObjectResult(object value) : base(value) => StatusCode = Status409Conflict;
    }
}
