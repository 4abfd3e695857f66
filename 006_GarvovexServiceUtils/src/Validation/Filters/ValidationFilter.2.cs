/*
 * Authorization filter that runs the validation service on every request. When validation fails,
 * it logs a warning and ends the request with a ForbidContentResult carrying the failure text.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Logging;
using Garvovex.ServiceUtils.Mvc;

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
            // Calls the service directly rather than through ValidationStatusMonitor, so no
            // StatusChanged event is raised from here.
            var result = await _validator.Validate();
            if (!result.Succeeded)
            {
                _logger.LogWarning("Authorization failed. {message}", result.Failure);
                // Setting Result short-circuits the pipeline before the action. On success the
                // context is untouched and the request proceeds.
                context.Result = new ForbidContentResult(result.Failure);
            }
        }
    }
}
