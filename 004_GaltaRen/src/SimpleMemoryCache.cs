/*
 * Wraps a caller-supplied MemoryCache so that each stored entry expires a fixed number of seconds
 * after it is written. It also logs a debug line with the key and eviction reason when an entry
 * leaves the cache.
 */
using System;
using System.Threading;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using static Microsoft.Extensions.Caching.Memory.CacheExtensions;

namespace GaltaRen
{
    /// <inheritdoc />
    public class SimpleMemoryCache : ISimpleMemoryCache
    {
        private readonly MemoryCache _memoryCache;
        private readonly ILogger<SimpleMemoryCache> _logger;
        private readonly uint _expiration;
        private readonly CancellationTokenSource _resetCacheToken = new CancellationTokenSource();

        /// <summary>
        /// Simple in-memory caching
        /// </summary>
        /// <param name="logger"></param>
        public SimpleMemoryCache(MemoryCache memoryCache, ILogger<SimpleMemoryCache> logger, uint expiration)
        {
            _memoryCache = memoryCache ?? throw new ArgumentNullException(nameof(memoryCache));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _expiration = expiration;
        }

        public void CreateEntry<T>(string key, T value)
        {
            var now = DateTimeOffset.Now;

            // Expiry is absolute, so reading an entry does not extend it: with the 60 that Startup
            // passes, an entry written at 12:00:00 is gone at 12:01:00. Size 1 counts each entry
            // as one unit against the cache's size limit, if one is set.
            var cacheOptions = new MemoryCacheEntryOptions
            {
                AbsoluteExpiration = now.AddSeconds(_expiration),
                Size = 1
            };

            cacheOptions.RegisterPostEvictionCallback((k, v, r, s) =>
            {
                _logger.LogDebug($"SimpleMemoryCache::PostEvictionCallback called for key: {k} due to: {r}");
            });

            _memoryCache.Set(key, value, cacheOptions);
        }

        public bool TryGetValue<T>(string key, out T value)
        {
            return _memoryCache.TryGetValue(key, out value);
        }
    }
}
