/*
 * Deserialization target for a JSON array of service node entries.
 */
using System.Collections.Generic;

namespace GaltaRen.Sense.Model
{
    public class ServiceNodeConfigurationResponse : List<ServiceNodeResponse>
    {
    }
}
