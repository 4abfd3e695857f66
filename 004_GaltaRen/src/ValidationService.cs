/*
 * Implements the validation service as a pass-through. Validate always succeeds, Evaluate accepts
 * every entity and Filter hands back the sequence it was given, each as an already-completed task
 * with no I/O.
 */
using Garvovex.ServiceUtils.Caching;
using Garvovex.ServiceUtils.Validation;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

namespace GaltaRen
{
    /// <inheritdoc />
    public class ValidationService : IValidationService
    {
        private readonly MemorySharedCache _memoryCache;
        private readonly ILogger<ValidationService> _logger;

        /// <summary>
        /// Create an instance of the Validation Service.
        /// </summary>
        /// <param name="memoryCache"></param>
        /// <param name="loggerFactory"></param>
        public ValidationService(IMemoryCache memoryCache, ILoggerFactory loggerFactory)
        {
            // The logger factory is checked before the cache, so when both are null the exception
            // names loggerFactory.
            if (loggerFactory == null)
            {
                throw new ArgumentNullException(nameof(loggerFactory));
            }

            if (memoryCache == null)
            {
                throw new ArgumentNullException(nameof(memoryCache));
            }

            // Wraps the injected IMemoryCache in a MemorySharedCache that has its own logger.
            _memoryCache = new MemorySharedCache(memoryCache, loggerFactory.CreateLogger<MemorySharedCache>());
            _logger = loggerFactory.CreateLogger<ValidationService>();
        }

        public Task<ValidationResult> Validate()
        {
            return Task.FromResult(ValidationResult.Success());
        }

        public Task<bool> Evaluate<T>(T entity)
        {
            return Task.FromResult(true);
        }

        public Task<IEnumerable<T>> Filter<T>(IEnumerable<T> entities)
        {
            // No copy is made: callers receive the same instance that was passed in, including
            // null.
            return Task.FromResult(entities);
        }
    }
}
