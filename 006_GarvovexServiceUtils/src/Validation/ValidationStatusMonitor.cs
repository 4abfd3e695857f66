/*
 * Tracks whether IValidationService currently passes and raises StatusChanged when a result's
 * Succeeded differs from the last recorded one. Execute is the only method that updates the
 * recorded state, and Wait runs each validation through it, so changes seen while waiting also
 * reach subscribers. Wait retries every five seconds until validation succeeds and then runs its
 * callback. Subscribe turns a callback into a handler for success or failure transitions.
 */
using Microsoft.Extensions.Logging;
using Polly;
using Polly.Retry;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Garvovex.ServiceUtils.Validation
{
    public class ValidationStatusMonitor
    {
        private readonly ILogger<ValidationStatusMonitor> _logger;
        private readonly IValidationService _validator;
        private readonly object _obj = new object();

        /// <summary>
        /// Null until the first Execute, so the first result always counts as a change:
        /// null?.Succeeded is null, which differs from both true and false.
        /// </summary>
        private ValidationResult _previousResult;

        public ValidationStatusMonitor(IValidationService validator, ILogger<ValidationStatusMonitor> logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _validator = validator ?? throw new ArgumentNullException(nameof(validator));
        }

        internal event EventHandler<StatusChangedEventArgs> StatusChanged;

        public async Task Wait(Func<CancellationToken, Task> callback, string operation, CancellationToken token)
        {
            if (callback == null)
            {
                throw new ArgumentNullException(nameof(callback));
            }

            // The policy retries only on a failed result and never gives up on its own; cancelling
            // the token stops it with OperationCanceledException.
            var policy = CreateRetryPolicy(operation);
            await policy.ExecuteAsync(async ct =>
                    {
                        var result = await Execute(_validator.Validate);
                        if (result.Succeeded)
                        {
                            // The callback receives the outer token rather than the policy's ct.
                            // Because the policy handles results only, an exception from the
                            // callback leaves Wait.
                            await callback(token);
                        }
                        return result;
                    },
                   token
               );
        }

        public void SubscribeSuccess(Func<Task> callback)
        {
            Subscribe(callback, false);
        }

        public void SubscribeFailure(Func<Task> callback)
        {
            Subscribe(callback, true);
        }

        /// <summary>
        /// With failure false the callback runs on a change to success; with failure true it runs
        /// on a change to failure. Each handler is an async lambda on a void event, so raising the
        /// event does not wait for the callback to finish.
        /// </summary>
        public void Subscribe(Func<Task> callback, bool failure)
        {
            StatusChanged += async (obj, args) =>
            {
                if (args.Result.Succeeded != failure)
                {
                    await callback();
                }
            };
        }

        public async Task<ValidationResult> Execute(Func<Task<ValidationResult>> callback)
        {
            if (callback == null)
            {
                throw new ArgumentNullException(nameof(callback));
            }

            // The validation call runs outside the lock; only the comparison and the store are
            // serialized.
            var res = await callback();
            bool raiseEvent = false;

            lock (_obj)
            {
                // Example: the recorded result failed, and a new failure raises nothing and is not
                // stored, while a new success raises the event and becomes the record.
                if (_previousResult?.Succeeded != res.Succeeded)
                {
                    raiseEvent = true;
                    // Storing only on change means the record is the first result of the current
                    // run of equal outcomes.
                    _previousResult = res;
                }
            }
            // The event is raised after the lock is released, so handlers never run while it is
            // held.
            if (raiseEvent)
            {
                RaiseStatusChanged(res);
            }

            return res;
        }

        protected void RaiseStatusChanged(ValidationResult result)
        {
            // With no subscribers nothing is logged or raised, though Execute has already recorded
            // the new result.
            if (StatusChanged != null)
            {
                _logger.LogInformation("Validation status changed '{status}', raising event.", result.ToString());
                StatusChanged(this, new StatusChangedEventArgs(result));
            }
        }

        private IAsyncPolicy<ValidationResult> CreateRetryPolicy(string operation)
        {
            // The first failed attempt of a Wait call is logged at Information, and every later
            // failure at Trace, because the lambda lowers this captured level after its first run.
            var logLevel = LogLevel.Information;
            return Policy .HandleResult<ValidationResult>(result => !result.Succeeded)
                          .WaitAndRetryForeverAsync(retry => RetryInterval,
                                                   (result, time) => 
                                                    {
                                                        _logger.Log(logLevel, "Unable to execute operation '{operation}'. Reason '{message}'", operation, result.Result.Failure);
                                                        logLevel = LogLevel.Trace;
                                                    }
                                                  );
        }

        /// <summary>
        /// Fixed pause between validation attempts in Wait; it does not grow.
        /// </summary>
        private static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(5);
    }

    /// <summary>
    /// Carries the result whose Succeeded changed to the StatusChanged handlers.
    /// </summary>
    internal class StatusChangedEventArgs : EventArgs
    {
        public StatusChangedEventArgs(ValidationResult result)
        {
            Result = result;
        }
        public ValidationResult Result { get; }
    }
}
