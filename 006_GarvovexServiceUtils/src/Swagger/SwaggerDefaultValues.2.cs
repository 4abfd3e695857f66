/*
 * Fills gaps in the generated non-body parameters from API explorer metadata. Missing descriptions
 * and default values are copied over, and route parameters that are not optional are marked
 * required. Required is only ever raised, never cleared; a null RouteInfo leaves it unchanged.
 */
using System.Linq;
using Swashbuckle.AspNetCore.Swagger;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Garvovex.ServiceUtils.Swagger
{
    public class SwaggerDefaultValues : IOperationFilter
    {
        public void Apply(Operation operation, OperationFilterContext context)
        {
            var parameters = operation.Parameters.OfType<NonBodyParameter>();

            foreach (var parameter in parameters)
            {
                // First throws InvalidOperationException when no API parameter has the same name,
                // so every documented non-body parameter needs a match.
                var description = context.ApiDescription.ParameterDescriptions
                    .First(p => p.Name == parameter.Name);

                // add a description if required
                if (parameter.Description == null)
                    parameter.Description = description.ModelMetadata.Description;

                // set a default value on the parameter
                if (parameter.Default == null)
                    parameter.Default = description.RouteInfo?.DefaultValue;

                // set the schema if the parameter is required
                parameter.Required |= description.RouteInfo?.IsOptional == false;
            }
        }
    }
}
