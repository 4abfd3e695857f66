/*
 * Repeatedly calls a check, pausing between tries, until it returns true or the tries run out.
 */
using System;
using System.Threading;

namespace Garvovex.Installer.Utility
{
    public class RetryHelper
    {
        public static bool RetryWhileFalse(TimeSpan wait, int maxRetries, Func<bool> func)
        {
            int counter = 0;
            // The bound is inclusive, so maxRetries = 2 allows three calls; a sleep follows every
            // false result, including the last one before returning false.
            while (counter <= maxRetries)
            {
                bool result = func();
                if (result == true) return true;
                counter++;
                Thread.Sleep(wait);
            }
            return false; //Ran out of retries
        }
    }
}
