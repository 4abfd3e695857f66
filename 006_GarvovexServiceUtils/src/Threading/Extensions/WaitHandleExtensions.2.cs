/*
 * Makes a WaitHandle awaitable by registering a one-shot thread-pool wait whose callback completes
 * a TaskCompletionSource. The task's result is true when the handle is signalled and false on
 * timeout.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Garvovex.ServiceUtils.Threading.Extensions
{
    public static class WaitHandleExtensions
    {
        /// <summary>
        /// Returns a Task that wraps a WaitHandle. Allows usage of a await/async pattern
        /// </summary>
        public static Task<bool> WaitOneAsync(this WaitHandle waitHandle, TimeSpan timeout)
        {
            if(waitHandle == null)
                throw new ArgumentNullException(nameof(waitHandle));
            
            var tcs = new TaskCompletionSource<bool>();
            // The final true requests a single callback execution, and TrySetResult keeps the
            // first result set.
            var registeredHandler = ThreadPool.RegisterWaitForSingleObject(
                waitHandle,
                (state, timedOut) => tcs.TrySetResult(!timedOut),
                null,
                timeout,
                true);
            
            // The continuation unregisters the wait once the result is known, then passes that
            // result through.
            return tcs.Task.ContinueWith(t =>
            {
                registeredHandler.Unregister(null);
                return t.Result;
            });
        }
    }
}
