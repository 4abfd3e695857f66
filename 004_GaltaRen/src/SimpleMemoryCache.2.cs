using System;
using System.Threading;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

namespace GaltaRen
{
  /// <summary>
  /// Each entry counts as size 1, so a size limit on the wrapped MemoryCache acts as a maximum
  /// entry count.
  /// </summary>
  public class SimpleMemoryCache: ISimpleMemoryCache
  {
    private readonly MemoryCache _memoryCache;
    private readonly ILogger<SimpleMemoryCache> _logger;
    private readonly uint _expiration;

    private readonly CancellationTokenSource _resetCacheToken = new CancellationTokenSource();
    
    public SimpleMemoryCache(MemoryCache memoryCache, ILogger<SimpleMemoryCache> logger, uint expiration)
    {
      _memoryCache = memoryCache ?? throw new ArgumentNullException("memoryCache");
      _logger = logger ?? throw new ArgumentNullException("logger");
      // Lifetime in seconds applied to every entry; zero makes entries expire at creation.
      _expiration = expiration;
    }
    
    /// <summary>
    /// Create a cache entry with a expiration scope to key being evicted, eviction callback will be fired in case
    /// of expiration.
    /// </summary>
    /// <param name="key">identifier for the cache entry</param>
    /// <param name="value">value of the cache entry</param>
    public void CreateEntry<T>(string key, T value)
    {
      var currentTime = DateTimeOffset.Now;
      
      var options = new MemoryCacheEntryOptions
      {
        AbsoluteExpiration = currentTime.AddSeconds(this._expiration),
        Size = 1
      };

      // Only logs; eviction reason includes expiry, replacement of the key and removal for
      // capacity.
      options.RegisterPostEvictionCallback((k, v, r, s) => 
      {
        _logger.LogDebug($"SimpleMemoryCache::PostEvictionCallback called for key: {k} due to: {r}");
      });
      
      _memoryCache.Set(key, value, options);
    }
    
    /// <summary>
    /// Check if there is any cache entry by given key
    /// </summary>
    /// <param name="key">identifier for the value</param>
    /// <param name="value">returns the value if key exists</param>
    public bool TryGetValue<T>(string key, out T value)
    {
      return _memoryCache.TryGetValue<T>(key, out value);
    }
  }
}
