using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;
using System.Linq;

namespace Garvovex.ServiceUtils.Swagger
{
    /// <summary>
    /// Operation filter that fills each OpenAPI parameter's missing description from ApiExplorer
    /// model metadata and marks a parameter required when its route info says it is not optional.
    /// </summary>
    public class SwaggerDefaultValues : IOperationFilter
    {
        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            foreach (var parameter in operation.Parameters)
            {
                // First throws InvalidOperationException if no ApiExplorer parameter has this
                // name.
                var description = context.ApiDescription
                                        .ParameterDescriptions
                                        .First(p => p.Name == parameter.Name);

                parameter.Description ??= description.ModelMetadata.Description;

                // The OR can only set Required to true, and a null RouteInfo leaves it unchanged.
                parameter.Required |= description.RouteInfo?.IsOptional == false;
            }
        }
    }
}
