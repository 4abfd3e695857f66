/*
 * Extension methods that invoke an event delegate only when it has subscribers, so callers need no
 * null check of their own; the non-generic form passes a fresh EventArgs.
 */
using System;

namespace Garvovex.Installer.Utility
{
    public static class EventExtensions
    {
        public static void SafeRaise<T>(this EventHandler<T> eventHandler, object sender, T result)
            where T : EventArgs
        {
            if (eventHandler != null)
            {
                eventHandler(sender, result);
            }
        }
        public static void SafeRaise(this EventHandler eventHandler, object sender)
        {
            if (eventHandler != null)
            {
                eventHandler(sender, new EventArgs());
            }
        }
    }
}
