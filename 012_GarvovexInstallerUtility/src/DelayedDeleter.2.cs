/*
 * Schedules a file for removal at the next restart by calling the Win32 MoveFileEx with a null
 * destination and the delay-until-reboot flag.
 */
using System;
using System.Runtime.InteropServices;
using Garvovex.Installer.Utility.Logging;

namespace Garvovex.Installer.Utility
{
    public class DelayedDeleter
    {
        [Flags]
        internal enum MoveFileFlags
        {
            /// <summary>
            /// Only the one flag this class uses is declared; its value is the Win32
            /// delay-until-reboot constant.
            /// </summary>
            MOVEFILE_DELAY_UNTIL_REBOOT = 0x00000004
        }

        [DllImport("kernel32.dll")]
        internal static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, MoveFileFlags dwFlags);

        public static void DelayDelete(string path)
        {
            MoveFileEx(path, null, MoveFileFlags.MOVEFILE_DELAY_UNTIL_REBOOT);
        }
    }
}
