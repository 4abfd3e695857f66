/*
 * Log levels for the Logger delegate and the value types UdcSetting checks.
 */
namespace Garvovex.Sense.UserDirectoryConnector
{
    public enum LogType
    {
        Debug,
        Error,
        Warn,
        Info
    }

    public enum SettingType
    {
        String,
        Int,
        Bool,
        LargeString
    }
}
