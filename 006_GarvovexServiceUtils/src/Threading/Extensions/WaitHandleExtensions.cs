using System;
using System.Threading;
using System.Threading.Tasks;

namespace Garvovex.ServiceUtils.Threading.Extensions
{
    /// <summary>
    /// Lets a caller await a WaitHandle without blocking a thread: the thread pool watches the
    /// handle once and completes a task with true when it is signalled or false when the timeout
    /// passes, then removes that registration.
    /// </summary>
    public static class WaitHandleExtensions
    {
        public static Task<bool> WaitOneAsync(this WaitHandle waitHandle, TimeSpan timeout)
        {
            if (waitHandle == null)
                throw new ArgumentNullException(nameof(waitHandle));

            var tcs = new TaskCompletionSource<bool>();
            var registeredHandler = ThreadPool.RegisterWaitForSingleObject(
                           waitHandle,
                           (state, timedOut) => tcs.TrySetResult(!timedOut),
                          null,
                          timeout,
                          true);

            // Unregistering after the result is set frees the pool registration even though the
            // callback was set to run only once.
            return tcs.Task.ContinueWith(t =>
            {
                registeredHandler.Unregister(null);
                return t.Result;
            });
        }
    }

}
