/*
 * Calls a check until it returns true, sleeping between tries. With maxRetries 2 it runs at most
 * three times, sleeping after each failure; a negative count never calls it.
 */
using System;
using System.Threading;

namespace Garvovex.Installer.Utility
{
    public class RetryHelper
    {
        public static bool RetryWhileFalse(TimeSpan wait, int maxRetries, Func<bool> func)
        {
            int currentRetry = 0;

            while (true)
            {
                if (currentRetry > maxRetries) break;

                var success = func.Invoke();

                if (success) return true;

                currentRetry++;
                Thread.Sleep(wait);
            }

            return false;
        }
    }
}
