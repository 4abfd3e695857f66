using System.Threading.Tasks;
using System.Collections.Generic;

namespace Garvovex.ServiceUtils.Validation
{
    /// <summary>
    /// Generic validation. Returns ValidationResult
    /// </summary>
    public interface IValidationService
    {
        /// <summary>
        /// Validates.
        /// </summary>
        /// <exception cref="ValidationException">
        /// Thrown if validation is unsuccessful.
        /// </exception>
        /// <returns></returns>
        public Task<ValidationResult> Validate();

        /// <summary>
        /// Evaluate whether the generic entity is valid or not.
        /// </summary>
        /// <param name="entity">entity to validate</param>
        /// <returns>boolean</returns>
        public Task<bool> Evaluate<T>(T entity);

        /// <summary>
        /// Filter a collection of generic entities returning only those
        /// evaluated as valid according to the rules of the validation service
        /// </summary>
        /// <param name="entities">collection of entities</param>
        /// <returns>subset of collection of entities</returns>
        public Task<IEnumerable<T>> Filter<T>(IEnumerable<T> entities);

    }
}
