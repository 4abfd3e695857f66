/*
 * Abstract IHostedService base that starts ExecuteAsync without awaiting it and cancels it on stop
 * or dispose. StartAsync links the host's token with a private CancellationTokenSource and stores
 * the returned task. StopAsync cancels that source and waits until the task ends or the host's
 * stop token fires. Dispose cancels and disposes the source, after which StartAsync and StopAsync
 * throw ObjectDisposedException.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Garvovex.ServiceUtils.Services
{
    /// <summary>
    /// Base class for running non-blocking background tasks
    /// </summary>
    public abstract class BackgroundTaskService : IHostedService, IDisposable
    {
        /// <summary>
        /// This instance owns the source. StopAsync and Dispose cancel it, and subclasses see it
        /// through CancellationToken.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        
        private Task _task;
        private bool _disposed;
        
        protected BackgroundTaskService(ILogger<BackgroundTaskService> logger)
        {
            Logger = logger;
        }
        
        protected CancellationToken CancellationToken => _cts.Token;
        
        protected abstract Task ExecuteAsync(CancellationToken cancellationToken);
        
        protected ILogger<BackgroundTaskService> Logger { get; }
        
        /// <inheritdoc />
        public virtual Task StartAsync(CancellationToken cancellationToken)
        {
            ThrowIfDisposed();
            Logger.LogInformation("Service {serviceName} starting.", GetServiceName());
            
            // Cancelling either the host's start token or _cts cancels the token passed to
            // ExecuteAsync.
            var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _cts.Token);
            _task = ExecuteAsync(linkedCts.Token);
            
            // If ExecuteAsync already finished synchronously, even faulted or cancelled, its task
            // is returned so the host sees the outcome. Otherwise startup completes at once while
            // the work keeps running.
            if (_task.IsCompleted)
                return _task;

            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public virtual async Task StopAsync(CancellationToken cancellationToken)
        {
            ThrowIfDisposed();
            Logger.LogInformation("Service {serviceName} stopping.", GetServiceName());
            
            if (_task != null)
            {
                try
                {
                    _cts.Cancel();
                }
                finally
                {
                    // WhenAny returns when the work ends or the stop token is cancelled, whichever
                    // comes first. It does not rethrow a fault from _task.
                    await Task.WhenAny(_task, Task.Delay(Timeout.Infinite, cancellationToken));
                }
            }
        }
        
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls do nothing.
            if(!_disposed)
            {
                if (disposing)
                {
                    _cts.Cancel();
                    _cts.Dispose();
                }
                
                _disposed = true;
            }
        }
        
        protected void ThrowIfDisposed()
        {
            if (_disposed) throw new ObjectDisposedException(GetType().FullName);
        }

        protected virtual string GetServiceName()
        {
            return GetType().Name;
        }
    }
}
