/*
 * Runs validation checks, remembers the last outcome and raises StatusChanged only when success
 * flips. Execute runs a check, compares its Succeeded flag with the stored result under a lock and
 * raises the event outside the lock. Wait retries validation every five seconds until it succeeds,
 * then runs the caller's callback once. Subscriptions attach callbacks to the event, so they fire
 * on every transition Execute detects, including the first result.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Polly;

namespace Garvovex.ServiceUtils.Validation
{
    public class ValidationStatusMonitor
    {
        private readonly ILogger<ValidationStatusMonitor> _logger;
        private readonly IValidationService _validator;
        /// <summary>
        /// Null until the first change is seen; null?.Succeeded is null, which differs from both
        /// true and false, so the first result always counts as a change.
        /// </summary>
        private ValidationResult _previousResult;

        private readonly object _obj = new object();

        public ValidationStatusMonitor(IValidationService validator, ILogger<ValidationStatusMonitor> logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _validator = validator ?? throw new ArgumentNullException(nameof(validator));
        }

        internal event EventHandler<StatusChangedEventArgs> StatusChanged;

        public async Task Wait(Func<System.Threading.CancellationToken, Task> callback, string operation, System.Threading.CancellationToken token)
        {
            if(callback == null)
                throw new ArgumentNullException(nameof(callback));

            var policy = CreateRetryPolicy(operation);

            await policy.ExecuteAsync(async (ct) =>
            {
                // Goes through Execute so each attempt can raise StatusChanged on a transition.
                var result = await Execute(_validator.Validate);

                if(result.Succeeded)
                {
                    // An exception from the callback is not a handled result, so it ends Wait
                    // instead of being retried.
                    await callback(token);
                }

                return result;
            }, token);
        }

        public void SubscribeSuccess(Func<Task> callback)
        {
            Subscribe(callback, false);
        }
        
        public void SubscribeFailure(Func<Task> callback)
        {
            Subscribe(callback, true);
        }

        public void Subscribe(Func<Task> callback, bool failure)
        {
            // The lambda becomes an async void handler, so RaiseStatusChanged does not wait for
            // the callback, and callback exceptions do not reach the raiser.
            StatusChanged += async (obj, args) =>
            {
                // With failure false the callback runs after a success; with failure true it runs
                // after a failure.
                if(args.Result.Succeeded != failure)
                {
                    await callback();
                }
            };
        }

        public async Task<ValidationResult> Execute(Func<Task<ValidationResult>> callback)
        {
            if (callback == null)
                throw new ArgumentNullException(nameof(callback));

            var result = await callback();
            var changedStatus = false;
            
            // Simple guard for multiple thread modification
            lock(_obj)
            {
                // Example: stored Success, new Failed gives true != false, so the result is stored
                // and the event fires. Two failures in a row leave the stored result and raise
                // nothing.
                if(_previousResult?.Succeeded != result.Succeeded)
                {
                    // Make sure we only signal the event if the state has changed
                    changedStatus = true;
                    _previousResult = result;
                }
            }

            // The event is raised outside the lock, so handlers do not hold _obj while other
            // threads call Execute.
            if (changedStatus) RaiseStatusChanged(result);
            
            return result;
        }

        protected void RaiseStatusChanged(ValidationResult result)
        {
            // With no subscribers nothing is logged.
            if (StatusChanged != null)
            {
                _logger.LogInformation("Validation status changed '{status}', raising event.", result.ToString());
                StatusChanged(this, new StatusChangedEventArgs(result));
            }
        }

        private IAsyncPolicy<ValidationResult> CreateRetryPolicy(string operation)
        {
            var logLevel = LogLevel.Information;
            
            // Only failed results are retried, and each wait is DefaultTimeout (5 s). Exceptions
            // from Validate propagate at once, and cancelling the token stops the loop.
            return Policy
                .HandleResult<ValidationResult>(result => !result.Succeeded) // Keep retrying until successful
                .WaitAndRetryForeverAsync(retry => DefaultTimeout,
                    (result, time) =>
                    {
                        // The first failure logs at Information; the captured level then drops to
                        // Trace. Each Wait call gets its own variable, so every Wait logs its
                        // first failure at Information.
                        _logger.Log(logLevel, "Unable to execute operation '{operation}'. Reason '{message}'", operation, result.Result.Failure);
                        
                        logLevel = LogLevel.Trace;
                    });
        }
        
        // Adds a timeout on which a validation check can be performed.
        private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(5);
    }
}
