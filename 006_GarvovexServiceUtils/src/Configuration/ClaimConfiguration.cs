/*
 * Pairs a claim type with a value of any type, shown in the debugger as "Type : Value".
 */
using System.Diagnostics;

namespace Garvovex.ServiceUtils.Configuration;

[DebuggerDisplay("{Type} : {Value}")]
public class ClaimConfiguration
{
    public ClaimConfiguration()
    {
    }

    public string Type { get; set; }

    public object Value { get; set; }
}
