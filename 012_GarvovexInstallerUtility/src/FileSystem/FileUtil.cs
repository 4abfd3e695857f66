/*
 * Lists the processes that hold a file open. On Windows it opens a Restart Manager session and
 * registers the one path. It then asks for the affected processes in two calls, the first sizing
 * the array and the second filling it, and finally ends the session. Elsewhere it scans each
 * numeric folder under /proc for a descriptor that links to the full path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Garvovex.Installer.Utility.FileSystem
{
    /// <summary>
    /// Finds the processes that hold a file open: the Restart Manager on Windows, /proc elsewhere.
    /// </summary>
    public static class FileUtil
    {
        /// <summary>
        /// These layouts must match the native Restart Manager structures field for field;
        /// RM_PROCESS_INFO uses Unicode so its fixed-length name buffers are read as wide strings.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RM_UNIQUE_PROCESS
        {
            public int dwProcessId;
            public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RM_PROCESS_INFO
        {
            public RM_UNIQUE_PROCESS Process;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string strAppName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string strServiceShortName;
            public int ApplicationType;
            public uint AppStatus;
            public uint TSSessionId;
            [MarshalAs(UnmanagedType.Bool)] public bool bRestartable;
        }

        /// <summary>
        /// RmGetList returns this when the array it is given is too small, which the first call,
        /// passing none, relies on.
        /// </summary>
        private const int ERROR_MORE_DATA = 234;

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, string strSessionKey);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmEndSession(uint pSessionHandle);

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmRegisterResources(uint pSessionHandle, uint nFiles, string[] rgsFilenames,
            uint nApplications, RM_UNIQUE_PROCESS[] rgApplications, uint nServices, string[] rgsServiceNames);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmGetList(uint dwSessionHandle, out uint pnProcInfoNeeded, ref uint pnProcInfo,
            [In, Out] RM_PROCESS_INFO[] rgAffectedApps, ref uint lpdwRebootReasons);

        /// <summary>
        /// Names of the processes holding the file at path; empty when none is found.
        /// </summary>
        public static IEnumerable<string> WhoIsLocking(string path)
        {
            if (!OperatingSystem.IsWindows())
            {
                return WhoIsLockingFromProc(Path.GetFullPath(path));
            }

            var names = new List<string>();
            if (RmStartSession(out var handle, 0, Guid.NewGuid().ToString()) != 0)
            {
                throw new Exception("Could not begin restart session.");
            }

            try
            {
                uint needed, count = 0, reasons = 0;
                if (RmRegisterResources(handle, 1, new[] { path }, 0, null, 0, null) != 0)
                {
                    throw new Exception("Could not register resource.");
                }

                // With count 0 and no array, a result of 0 means no process holds the file;
                // ERROR_MORE_DATA means needed holds the count, and any other result also leaves
                // names empty.
                var result = RmGetList(handle, out needed, ref count, null, ref reasons);
                if (result == ERROR_MORE_DATA)
                {
                    var infos = new RM_PROCESS_INFO[needed];
                    count = needed;
                    // The list can change between the two calls; if the second call fails, names
                    // stays empty, and count, updated to the number filled, bounds the Take.
                    if (RmGetList(handle, out needed, ref count, infos, ref reasons) == 0)
                    {
                        names.AddRange(infos.Take((int)count).Select(x => x.strAppName));
                    }
                }
            }
            finally
            {
                // The session is ended even when registration throws.
                RmEndSession(handle);
            }

            return names;
        }

        private static IEnumerable<string> WhoIsLockingFromProc(string path)
        {
            var names = new List<string>();
            foreach (var processFolder in Directory.GetDirectories("/proc"))
            {
                try
                {
                    // Only numeric folder names are process ids.
                    if (!int.TryParse(Path.GetFileName(processFolder), out var processId)) continue;
                    // Each fd entry is a link to an open file, so its target is compared with the
                    // full path; a process that cannot be read throws into the catch below.
                    if (Directory.GetFiles(Path.Combine(processFolder, "fd")).Any(x => new FileInfo(x).LinkTarget == path))
                    {
                        names.Add(Process.GetProcessById(processId).ProcessName);
                    }
                }
                catch
                {
                    // The process ended or its handles can not be read.
                }
            }

            // Distinct drops repeated names, as when two processes of one program hold the file.
            return names.Distinct().ToList();
        }
    }
}
