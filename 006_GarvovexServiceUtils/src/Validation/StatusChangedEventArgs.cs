/*
 * Event payload carrying the ValidationResult that ValidationStatusMonitor sends when the
 * validation outcome flips.
 */
using System;

namespace Garvovex.ServiceUtils.Validation
{
    internal class StatusChangedEventArgs : EventArgs
    {
        public StatusChangedEventArgs(ValidationResult result)
        {
            Result = result;
        }
        
        public ValidationResult Result { get; }
    }
}
