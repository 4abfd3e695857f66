using System.Runtime.Serialization;

namespace GaltaRen.Sense.Model.RuleBasedQvdRegistry
{
    /// <summary>
    /// Does this YAML rule possess Garvovex distribution privileges
    /// </summary>
    public enum DistributedPrivileges
    {
        /// <summary>
        /// Unknown has no explicit value and so is zero; it serializes as an empty string.
        /// </summary>
        [EnumMember(Value = "")]
        Unknown,

        /// <summary>
        /// Distribute is the first bit, value 1, so it can be tested as a flag alongside Unknown at
        /// zero.
        /// </summary>
        [EnumMember(Value = "Distribute")]
        Distribute = 1 << 0,
    }
}
