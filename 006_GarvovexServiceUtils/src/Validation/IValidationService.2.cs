/*
 * Validate returns an overall ValidationResult, Evaluate gives a bool verdict for one entity, and
 * Filter returns entities from a collection, all asynchronously.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Garvovex.ServiceUtils.Validation
{
    public interface IValidationService
    {
        Task<ValidationResult> Validate();
        Task<bool> Evaluate<T>(T entity);
        Task<IEnumerable<T>> Filter<T>(IEnumerable<T> entities);
    }
}
