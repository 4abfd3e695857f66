/*
 * MVC authorization filter that calls IValidationService.Validate before the action runs. On
 * failure it logs a warning and ends the request with a ForbidContentResult that carries the
 * failure message.
 */
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Logging;
using Garvovex.ServiceUtils.Mvc;
using System;
using System.Threading.Tasks;

namespace Garvovex.ServiceUtils.Validation.Filters
{
    public class ValidationFilter : IAsyncAuthorizationFilter
    {
        private readonly IValidationService _validator;
        private readonly ILogger<ValidationFilter> _logger;

        public ValidationFilter(IValidationService validator, ILogger<ValidationFilter> logger)
        {
            _validator = validator ?? throw new ArgumentNullException(nameof(validator));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
        {
            // Validation runs on every request that reaches this filter, and this filter keeps no
            // result between requests.
            var res = await _validator.Validate();
            if (!res.Succeeded)
            {
                _logger.LogWarning("Authorization failed. {message}", res.Failure);
                // Setting Result short-circuits the pipeline; a successful result leaves Result
                // unset so the action runs.
                context.Result = new ForbidContentResult(res.Failure);
            }
        }
    }
}
