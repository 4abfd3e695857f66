using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace OdbcWrapper
{
    public static class UtilsConstants
    {
        public const char Lf = '\n';

        public static class OdbcFlags
        {
            public const ushort SqlHandleEnv = 1;
            public const ushort SqlHandleDbc = 2;
            public const ushort SqlHandleStmt = 3;
        }

        public static class OdbcAttributes
        {
            public const int SqlAttrOdbcVersion = 200;
        }

        public static class OdbcMisc
        {
            public const int SqlIsPointer = -4;
        }

        public static class OdbcFetchResults
        {
            public const short SqlNoData = 100;
        }

        public static class DriverCompleteOptions
        {
            public const int SqlDriverNoPrompt = 0;
        }
    }

    public static class Utils
    {
        /// <summary>
        /// The interop classes import "odbc32.dll"; off Windows the driver manager is unixODBC's libodbc.so.2.
        /// </summary>
        [ModuleInitializer]
        internal static void MapOdbcLibrary()
        {
            if (OperatingSystem.IsWindows())
                return;
            NativeLibrary.SetDllImportResolver(typeof(Utils).Assembly, (name, assembly, path) =>
                name == "odbc32.dll" ? NativeLibrary.Load("libodbc.so.2", assembly, path) : IntPtr.Zero);
        }

        public static T GetInternalProperty<T>(object target, string name)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (property != null)
                    return (T)property.GetValue(target);
            }
            return default(T);
        }

        public static T GetInternalField<T>(object target, string name)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (field != null)
                    return (T)field.GetValue(target);
            }
            return default(T);
        }

        /// <summary>
        /// The driver unlock statement is not shipped with this build, so a driver that needs it is refused.
        /// </summary>
        public static string GetResource(ResourceMode mode)
        {
            throw new InvalidOperationException($"No driver unlock statement is available ({mode}).");
        }

        /// <summary>
        /// The driver unlock key is not shipped with this build, so a driver that needs it is refused.
        /// </summary>
        public static string GetDriverUnlockKey()
        {
            throw new InvalidOperationException("No driver unlock key is available.");
        }
    }
}
