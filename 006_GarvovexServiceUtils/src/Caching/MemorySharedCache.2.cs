/*
 * Wraps an IMemoryCache so that every entry created through it can be dropped at once, and adds a
 * serialized get-or-create. Each entry from CreateEntry carries an expiration token bound to the
 * current _resetCacheToken. Reset cancels that source, which evicts those entries, and then
 * installs a fresh source for later entries. GetOrCreateConcurrent holds a one-slot semaphore
 * across the lookup, the factory call and the commit, so for all keys together only one factory
 * runs at a time. After Dispose, TryGetValue, CreateEntry, Remove and Reset throw
 * ObjectDisposedException.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Polly.Utilities;

namespace Garvovex.ServiceUtils.Caching
{
    public class MemorySharedCache : IMemoryCache
    {
        private readonly ILogger _logger;
        private readonly IMemoryCache _memoryCache;
        private volatile SemaphoreSlim _semaphore;

        private bool _disposed;
        private readonly object _obj = new object();
        private CancellationTokenSource _resetCacheToken = new CancellationTokenSource();

        public MemorySharedCache(IMemoryCache memoryCache, ILogger<MemorySharedCache> logger)
        {
            _memoryCache = memoryCache ?? throw new ArgumentNullException(nameof(memoryCache));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        }
  
        /// <summary>
        /// Created lazily with double-checked locking on _obj, and volatile so that other threads
        /// see the published instance. With one slot it acts as an async mutex.
        /// </summary>
        protected SemaphoreSlim Semaphore
        {
            get
            {
                if (_semaphore == null)
                {
                    lock (_obj)
                    {
                        if (_semaphore == null)
                        {
                            _semaphore = SemaphoreSlimFactory.CreateSemaphoreSlim(1);
                        }
                    }
                }
                return _semaphore;
            }
        }

        public bool TryGetValue(object key, out object value)
        {
            ThrowIfDisposed();
            return _memoryCache.TryGetValue(key, out value);
        }

        public ICacheEntry CreateEntry(object key)
        {
            ThrowIfDisposed();
            var entry = _memoryCache.CreateEntry(key);            
            
            // Binds the entry to the current reset source, so cancelling that source in Reset
            // expires this entry together with every other entry created since the last reset.
            entry.ExpirationTokens.Add(new CancellationChangeToken(_resetCacheToken.Token));
            
            return entry;
        }

        public void Remove(object key)
        {
            ThrowIfDisposed();
            _memoryCache.Remove(key);
        }

        public void Reset()
        {
            ThrowIfDisposed();
            _logger.LogTrace("Cache reset triggered, cleaning cache.");            
            if (!_resetCacheToken.IsCancellationRequested && _resetCacheToken.Token.CanBeCanceled)
            { 
                _resetCacheToken.Cancel();
                _resetCacheToken.Dispose();
            }

            _resetCacheToken = new CancellationTokenSource();
        }
        public async Task<TItem> GetOrCreateConcurrent<TItem>(object key, Func<ICacheEntry, Task<TItem>> factory, bool reset = false)
        {
            try
            {
                await Semaphore.WaitAsync();
                
                // Because the reset happens under the semaphore, the lookup below always misses.
                // The factory therefore runs, and its value is cached against the fresh token.
                if (reset)
                {
                    Reset();
                }
                
                if (!TryGetValue(key, out var item))
                {
                    var entry = CreateEntry(key);
                    // Disposing the entry is what commits it to the cache. If the factory throws,
                    // the entry is never committed, and the exception propagates after the
                    // semaphore is released.
                    item = await factory(entry);
                    entry.SetValue(item);
                    entry.Dispose();
                }

                // If other code stored a value of a different type under this key, this cast
                // throws InvalidCastException.
                return (TItem)item;
            }
            finally
            {
                Semaphore.Release();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs only once, guarded by _disposed. It cancels the reset source, which expires every
        /// entry tied to it, and disposes the semaphore only if it was ever created. The wrapped
        /// cache is left undisposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                _resetCacheToken.Cancel();
                _resetCacheToken?.Dispose();
                _semaphore?.Dispose();
            }

            _disposed = true;
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }
        }
    }
}
