/*
 * A type string paired with an untyped value, shown by the debugger as "Type : Value".
 */
using System.Diagnostics;

namespace Garvovex.ServiceUtils.Configuration
{
	[DebuggerDisplay("{Type} : {Value}")]
	public class ClaimConfiguration
	{
		public string Type { get; set; }
		public object Value { get; set; }
	}
}
