using Microsoft.OpenApi.Any;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;
using System.Collections.Generic;
using System.Linq;

namespace Garvovex.ServiceUtils.Swagger
{
    /// <summary>
    /// Swashbuckle operation filter that adds three vendor extensions to each operation, giving
    /// stability, visibility and deprecation as lower-case strings. The values come from the last
    /// ApiGovernanceAttribute on the action method. An operation without one gets private,
    /// experimental and false.
    /// </summary>
    public class ApiGovernanceFilter : IOperationFilter
    {
        private const string StabilityExtension = "x-garvovex-stability";
        private const string VisibilityExtension = "x-garvovex-visibility";
        private const string DeprecatedExtension = "x-garvovex-deprecated";

        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            // Passing false skips inherited attributes, and only the method is searched, so an
            // attribute on the controller class is ignored.
            var attr = context.MethodInfo.GetCustomAttributes(false)
                                         .OfType<ApiGovernanceAttribute>()
                                         .LastOrDefault();

            if (attr == null)
            {
                attr = new ApiGovernanceAttribute(VisibilityIndex.Private, StabilityIndex.Experimental, false);
            }

            // Enum names become lower-case text, e.g. Experimental gives "experimental" and true
            // gives "true". TryAdd keeps any value already set under the same key.
            operation.Extensions.TryAdd(StabilityExtension, new OpenApiString(attr.StabilityIndex.ToString().ToLower()));
            operation.Extensions.TryAdd(VisibilityExtension, new OpenApiString(attr.VisibilityIndex.ToString().ToLower()));
            operation.Extensions.TryAdd(DeprecatedExtension, new OpenApiString(attr.Deprecated.ToString().ToLower()));
        }
    }
}
