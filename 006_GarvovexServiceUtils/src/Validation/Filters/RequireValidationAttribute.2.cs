/*
 * Filter factory attribute for classes and actions that resolves ValidationFilter from the
 * request's services, falling back to returning the attribute itself when no filter is registered.
 */
using System;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;

namespace Garvovex.ServiceUtils.Validation.Filters
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class RequireValidationAttribute : Attribute, IFilterFactory
    {
        /// <summary>
        /// False makes MVC request a new instance instead of caching the first one created.
        /// </summary>
        public bool IsReusable => false;

        public IFilterMetadata CreateInstance(IServiceProvider serviceProvider)
        {
            return serviceProvider.GetService<ValidationFilter>() ?? (IFilterMetadata) this;
        }
    }
}
