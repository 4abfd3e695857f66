using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;

namespace Garvovex.ServiceUtils.Caching
{
    /// <summary>
    /// Implements a memory shared cache.
    /// </summary>
    public class MemorySharedCache : IMemoryCache
    {
        private readonly ILogger _logger;
        private readonly IMemoryCache _memoryCache;
        /// <summary>
        /// Created lazily by Semaphore and disposed with the cache. The volatile field and the lock
        /// together allow only one instance.
        /// </summary>
        private volatile SemaphoreSlim _semaphore;
        private bool _disposed;

        private readonly object _obj = new object();
        /// <summary>
        /// Every entry made through CreateEntry is tied to this token, so cancelling it expires all
        /// of them at once.
        /// </summary>
        private CancellationTokenSource _resetCacheToken = new CancellationTokenSource();


        public MemorySharedCache
        (
            IMemoryCache memoryCache,
            ILogger<MemorySharedCache> logger)
        {
            _memoryCache = memoryCache ?? throw new ArgumentNullException(nameof(memoryCache));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Double-checked: the lock is taken only while the semaphore is still null.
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
                            // An initial count of 1 makes the semaphore a mutex, so one
                            // GetOrCreateConcurrent call runs at a time across all keys.
                            _semaphore = new SemaphoreSlim(1);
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
            ICacheEntry cacheEntry = _memoryCache.CreateEntry(key);
            // Entries added directly to the inner cache do not get this token and survive Reset.
            cacheEntry.AddExpirationToken(new CancellationChangeToken(_resetCacheToken.Token));

            return cacheEntry;
        }

        public void Remove(object key)
        {
            ThrowIfDisposed();
            _memoryCache.Remove(key);
        }

        /// <summary>
        /// Expires all entries created through CreateEntry by cancelling the shared token, then
        /// installs a fresh token for later entries.
        /// </summary>
        public void Reset()
        {
            ThrowIfDisposed();

            _logger.LogTrace("Cache reset triggered, cleaning cache.");

            if (!_resetCacheToken.IsCancellationRequested)
            {
                if (_resetCacheToken.Token.CanBeCanceled)
                {
                    _resetCacheToken.Cancel();
                    _resetCacheToken.Dispose();
                }
            }

            // A new source is installed even when the old one was already cancelled.
            _resetCacheToken = new CancellationTokenSource();
        }

        /// <summary>
        ///     Gets the value associated with this key if it exists,
        ///     or generates a new entry using the provided key and a value from the given factory if the key is not found.
        /// </summary>
        /// <typeparam name="TItem">The type of the item.</typeparam>
        /// <param name="key">The key of the entry to look for or create.</param>
        /// <param name="factory">The factory that creates the value associated with this key if the key does not exist in the cache.</param>
        /// <returns>The value associated with this key, or the newly created value if one did not exist.</returns>
        public async Task<TItem> GetOrCreateConcurrent<TItem>(object key, Func<ICacheEntry, Task<TItem>> factory, bool reset = false)
        {
            try
            {
                await Semaphore.WaitAsync();

                // The reset runs under the semaphore, so no factory call from this method is
                // mid-run while entries are dropped.
                if (reset)
                {
                    Reset();
                }

                // Concurrent callers asking for the same missing key run the factory once. The
                // rest wait and then find the cached value.
                if (!TryGetValue(key, out var result))
                {
                    ICacheEntry entry = CreateEntry(key);
                    result = await factory(entry);
                    // The entry is committed to the inner cache on Dispose. If the factory throws,
                    // nothing is stored.
                    entry.SetValue(result);
                    entry.Dispose();
                }

                // Throws InvalidCastException if the key already holds a value of another type.
                return (TItem)result;
            }
            finally
            {
                Semaphore.Release();
            }
        }


        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Repeated calls return early, so Dispose can be called more than once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;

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

        #endregion
    }
}
