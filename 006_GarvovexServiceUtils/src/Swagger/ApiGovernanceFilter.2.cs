/*
 * Swashbuckle operation filter that adds stability, visibility and deprecation extensions to each
 * operation, taking the values from ApiGovernanceAttribute and writing them in lower case.
 */
using System.Linq;
using Swashbuckle.AspNetCore.Swagger;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Garvovex.ServiceUtils.Swagger
{
    public class ApiGovernanceFilter : IOperationFilter
    {
        private const string StabilityExtension = "x-garvovex-stability";
        private const string VisibilityExtension = "x-garvovex-visibility";
        private const string DeprecatedExtension = "x-garvovex-deprecated";

        public void Apply(Operation operation, OperationFilterContext context)
        {
            // Controller and action attributes are searched together and the last match wins. When
            // none is found, the filter uses Private visibility and Experimental stability.
            var attr = context.ControllerActionDescriptor.GetControllerAndActionAttributes(false)
                .Where(x => x is ApiGovernanceAttribute)
                .Cast<ApiGovernanceAttribute>()
                .LastOrDefault();
            
            // Default to experimental
            if(attr == null)
                attr = new ApiGovernanceAttribute(VisibilityIndex.Private, StabilityIndex.Experimental);

            // TryAdd keeps any value already stored under the same key. Enum names become, for
            // example, "experimental", and the flag becomes "true" or "false".
            operation.Extensions.TryAdd(StabilityExtension, attr.StabilityIndex.ToString().ToLower());
            operation.Extensions.TryAdd(VisibilityExtension, attr.VisibilityIndex.ToString().ToLower());
            operation.Extensions.TryAdd(DeprecatedExtension, attr.Deprecated.ToString().ToLower());
        }
    }
}
