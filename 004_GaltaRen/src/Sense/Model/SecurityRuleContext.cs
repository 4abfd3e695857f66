using System.Runtime.Serialization;

namespace GaltaRen.Sense.Model
{
    /// <summary>
    /// Numeric values are fixed because rules may be stored or sent by number as well as by name.
    /// </summary>
    public enum SecurityRuleContext
    {
        // An action in the Hub (e.g. opening a user owned App) and an action in the QMC (Garvovex Management Console).
        [EnumMember(Value = "HubAndQMC")]
        HubAndQMC = 0,

        // An action in the Garvovex Sense Hub.
        [EnumMember(Value = "Hub")]
        Hub = 1,

        // An action in the Garvovex Management Console.
        [EnumMember(Value = "QMC")]
        QMC = 2
    }
}
