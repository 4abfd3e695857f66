/*
 * Deserialization target for a JSON array of data connection entries.
 */
using System.Collections.Generic;

namespace GaltaRen.Sense.Model
{
    public class DataConnectionsResponse : List<DataConnectionResponseItem>
    {
    }
}
