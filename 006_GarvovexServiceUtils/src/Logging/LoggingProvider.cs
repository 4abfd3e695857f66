/*
 * Gives static access to one process-wide logger factory. LoggerFactory must be assigned before
 * CreateLogger is called, or CreateLogger throws InvalidOperationException.
 */
using Microsoft.Extensions.Logging;
using System;

namespace Garvovex.ServiceUtils.Logging
{
    public class LoggingProvider
    {
        public static ILoggerFactory LoggerFactory { get; set; }
        public static ILogger<T> CreateLogger<T>()
        {
            if (LoggerFactory == null)
            {
                throw new InvalidOperationException("LoggerFactory has not been set.");
            }

            return LoggerFactory.CreateLogger<T>();
        }
    }
}
