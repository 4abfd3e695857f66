using Garvovex.ServiceUtils.Caching;
using Garvovex.ServiceUtils.Validation;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using GaltaRen.Sense;
using Garvovex.ServiceUtils.Configuration;
using GaltaRen.DataAccess.Configuration;

namespace GaltaRen
{
  /// <summary>
  /// Accepts everything: validation always succeeds, every entity passes and filtering returns its
  /// input.
  /// </summary>
  public class ValidationService : IValidationService
  {
    private readonly MemorySharedCache _memoryCache;
    private readonly ILogger<ValidationService> _logger;

    public ValidationService(
        IMemoryCache memoryCache,
        ILoggerFactory loggerFactory)
    {
      if (loggerFactory == null)
      {
        throw new ArgumentNullException(nameof(loggerFactory));
      }
      if (memoryCache == null)
      {
        throw new ArgumentNullException(nameof(memoryCache));
      }
      // Both arguments are checked first so a null fails with its own name rather than inside
      // MemorySharedCache.
      _memoryCache = new MemorySharedCache(memoryCache, loggerFactory.CreateLogger<MemorySharedCache>());
      _logger = loggerFactory.CreateLogger<ValidationService>();
    }

    public Task<ValidationResult> Validate()
    {
      // We will never be in a validation state, given that we are a query service, only serviceable entities are the QDF and NDF configurations
      // and we failed if they weren't there when the services started.
      return Task.FromResult(ValidationResult.Success());
    }

    public Task<bool> Evaluate<T>(T entity)
    {
      // Every entity is accepted regardless of type or value.
      return Task.FromResult(true);
    }

    public Task<IEnumerable<T>> Filter<T>(IEnumerable<T> entities)
    {
      // The same sequence is returned unfiltered and not copied; a null input comes back as null.
      return Task.FromResult<IEnumerable<T>>(entities);
    }
  }
}
