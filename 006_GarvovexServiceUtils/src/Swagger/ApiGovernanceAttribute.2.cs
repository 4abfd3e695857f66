/*
 * Marks a controller or action with a visibility level, a stability level and an optional
 * deprecated flag, all fixed at construction. ApiGovernanceFilter reads these values into Swagger
 * extensions.
 */
using System;

namespace Garvovex.ServiceUtils.Swagger
{
    public class ApiGovernanceAttribute : Attribute
    {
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
