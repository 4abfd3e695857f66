using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace Garvovex.ServiceUtils.Validation.Filters
{
    /// <summary>
    /// Filter factory for controllers or actions that supplies the registered ValidationFilter to
    /// MVC.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class RequireValidationAttribute : Attribute, IFilterFactory
    {
        /// <summary>
        /// False means MVC asks for an instance rather than caching one across requests.
        /// </summary>
        public bool IsReusable => false;

        public IFilterMetadata CreateInstance(IServiceProvider serviceProvider)
        {
            var validationFilter = serviceProvider.GetService<ValidationFilter>();
            // Without a registered ValidationFilter the attribute returns itself, which implements
            // no authorization filter interface.
            if (validationFilter != null) return validationFilter;
            return this;
        }
    }
}
