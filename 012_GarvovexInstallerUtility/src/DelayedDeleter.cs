/*
 * Schedules a file for deletion at the next Windows restart by calling MoveFileEx with no
 * destination name and the delay-until-reboot flag; the call's result is ignored.
 */
using System;
using System.Runtime.InteropServices;

namespace Garvovex.Installer.Utility
{
    public class DelayedDeleter
    {
        [DllImport("kernel32.dll")]
        internal static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, MoveFileFlags dwFlags);

        [Flags]
        internal enum MoveFileFlags
        {
            MOVEFILE_DELAY_UNTIL_REBOOT = 4
        }

        public static void DelayDelete(string path)
        {
            MoveFileEx(path, null, MoveFileFlags.MOVEFILE_DELAY_UNTIL_REBOOT);
        }
    }
}
