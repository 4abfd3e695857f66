using System.Runtime.Serialization;

namespace GaltaRen.Sense.Model
{
    /// <summary>
    /// Bit flag
    /// </summary>
    public enum SecurityActions
    {
        /// <summary>
        /// None is zero so an empty combination of actions still serializes to a named value.
        /// </summary>
        [EnumMember(Value = "None")]
        None = 0,

        /// <summary>
        /// Values are single bits so actions can be combined; for example Read | Update is 2 | 4 =
        /// 6.
        /// </summary>
        [EnumMember(Value = "Create")]
        Create = 1 << 0,

        [EnumMember(Value = "Read")]
        Read = 1 << 1,

        [EnumMember(Value = "Update")]
        Update = 1 << 2,

        [EnumMember(Value = "Delete")]
        Delete = 1 << 3,

        [EnumMember(Value = "Export")]
        Export = 1 << 4,

        [EnumMember(Value = "Publish")]
        Publish = 1 << 5,

        [EnumMember(Value = "ChangeOwner")]
        ChangeOwner = 1 << 6,

        [EnumMember(Value = "ChangeRole")]
        ChangeRole = 1 << 7,

        [EnumMember(Value = "ExportData")]
        ExportData = 1 << 8,

        /// <summary>
        /// Allows user to export the data of an object.
        /// Example: Export an App and include the current data
        /// </summary>
        [EnumMember(Value = "OfflineAccess")]
        OfflineAccess = 1 << 9,

        /// <summary>
        /// Allows an object to be distributed.
        /// Example: Nprinting task does an appreload with distribution privilege
        /// </summary>
        [EnumMember(Value = "Distribute")]
        Distribute = 1 << 10,

        /// <summary>
        /// Allows an app to Save app As.
        /// </summary>
        [EnumMember(Value = "Duplicate")]
        Duplicate = 1 << 11,
    }
}
