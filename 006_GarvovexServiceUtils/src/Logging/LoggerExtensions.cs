/*
 * Adds LogError overloads that take the message before the exception. Each throws if the logger is
 * null, then forwards to the standard LogError with a default event id, where args fill the
 * message template's placeholders.
 */
using Microsoft.Extensions.Logging;
using System;

namespace Garvovex.ServiceUtils.Logging
{
    public static class LoggerExtensions
    {
        public static void LogError(this ILogger logger, string message, Exception exception)
        {
            if (logger is null)
            {
                throw new ArgumentNullException(nameof(logger));
            }

            logger.LogError(eventId: default, exception, message);
        }
        
        public static void LogError(this ILogger logger, string message, Exception exception, params object[] args)
        {
            if (logger is null)
            {
                throw new ArgumentNullException(nameof(logger));
            }

            logger.LogError(eventId: default, exception, message, args);
        }
    }
}
