/*
 * Attribute that carries visibility, stability and deprecation values, which ApiGovernanceFilter
 * reads from action methods and writes into the OpenAPI operation.
 */
using System;

namespace Garvovex.ServiceUtils.Swagger
{
    public class ApiGovernanceAttribute : Attribute
    {
        /// <summary>
        /// Deprecated defaults to false when the caller omits it.
        /// </summary>
        public ApiGovernanceAttribute(VisibilityIndex visibilityIndex, StabilityIndex stabilityIndex, bool deprecated = false)
        {
            VisibilityIndex = visibilityIndex;
            StabilityIndex = stabilityIndex;
            Deprecated = deprecated;
        }
        public VisibilityIndex VisibilityIndex { get; }

        public StabilityIndex StabilityIndex { get; }

        public bool Deprecated { get; }
    }
}
