using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Garvovex.ServiceUtils.Services
{
    /// <summary>
    /// Base for hosted services that run one long ExecuteAsync supplied by a subclass. StartAsync
    /// starts it with a token that either the host's start token or the service's own source can
    /// cancel, and it does not wait for the work. StopAsync cancels the service's source and then
    /// waits until the task ends or the host's stop token fires. After Dispose, StartAsync and
    /// StopAsync throw ObjectDisposedException.
    /// </summary>
    public abstract class BackgroundTaskService : IHostedService, IDisposable
    {
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private bool _disposed;
        private Task _task;
        protected BackgroundTaskService(ILogger<BackgroundTaskService> logger)
        {
            Logger = logger;
        }

        protected CancellationToken CancellationToken => _cts.Token;

        protected ILogger<BackgroundTaskService> Logger { get; }

        protected abstract Task ExecuteAsync(CancellationToken cancellationToken);

        public virtual Task StartAsync(CancellationToken cancellationToken)
        {
            ThrowIfDisposed();
            Logger.LogInformation("Service {serviceName} starting.", GetServiceName());
            // Cancelling either the token passed to StartAsync or _cts reaches ExecuteAsync
            // through this linked token.
            var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _cts.Token);
            _task = ExecuteAsync(linkedTokenSource.Token);
            // An already finished task is returned so the host sees a synchronous fault or
            // cancellation; otherwise startup continues while the work runs.
            return _task.IsCompleted ? _task : Task.CompletedTask;
        }

        public virtual async Task StopAsync(CancellationToken cancellationToken)
        {
            ThrowIfDisposed();
            Logger.LogInformation("Service {serviceName} stopping.", GetServiceName());
            // When StartAsync never ran there is no task to stop.
            if (_task != null)
            {
                try
                {
                    // Cancel sits in try so that the wait below still runs if a cancellation
                    // callback throws.
                    _cts.Cancel();
                }
                finally
                {
                    // WhenAny does not rethrow the task's exception, and the infinite delay only
                    // ends when the stop token is cancelled, which bounds how long shutdown waits.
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
            if (!_disposed)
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
            if (_disposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }
        }

        protected virtual string GetServiceName()
        {
            return GetType().Name;
        }
    }
}
