using System;
using System.Collections.Concurrent;

namespace Garvovex.ServiceUtils.MessageQueue.Handlers
{
    public class FailureHandler
    {
        private readonly ConcurrentDictionary<string, int> _failures;
        private readonly int _attempts;

        /// <summary>
        /// A positive count creates the tracking dictionary. Zero or any negative count leaves it
        /// null.
        /// </summary>
        public FailureHandler(int attempts)
        {
            if (attempts > 0)
            {
                _failures = new ConcurrentDictionary<string, int>();
            }

            _attempts = attempts;
        }

        /// <summary>
        /// Success, or attempts of 0, clears the id and returns true. With attempts of -1 a failure
        /// always returns false.
        /// </summary>
        public bool Continue(string id, Exception? ex = null)
        {
            if (ex == null || _attempts == 0)
            {
                _failures?.TryRemove(id, out _); // Clean out this one from the queue of possible attempts, in order to keep the dictionary as empty as possible.
                return true;
            }

            if (_attempts != -1)
            {
                // With attempts of 3, failures one to three return false and the fourth returns
                // true. The count is only reset by a success. For negatives other than -1 the
                // dictionary is null, and the lifted comparison returns false.
                return _failures?.AddOrUpdate(id, 1, (key, retries) => retries += 1) > _attempts;
            }

            return false;
        }
    }
}
