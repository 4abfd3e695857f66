/*
 * Extension methods that invoke an event delegate only when it has subscribers; the non-generic
 * form passes fresh empty EventArgs.
 */
using System;

namespace Garvovex.Installer.Utility
{
    public static class EventExtensions
    {
        public static void SafeRaise<T>(this EventHandler<T> eventHandler, object sender, T result) where T : EventArgs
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
