/*
 * Response entry pairing a resource id, kept as a string rather than a Guid, with its list of
 * privileges.
 */
using System.Collections.Generic;

using Newtonsoft.Json;


namespace GaltaRen.Sense.Model.RuleBasedQvdRegistry.Response
{
    public class DistributedResource
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("privileges")]
        public List<DistributedPrivileges> Privileges { get; set; }
    }
}
