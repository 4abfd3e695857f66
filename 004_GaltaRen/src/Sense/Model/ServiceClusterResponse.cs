/*
 * Cluster reference inside a service node; its privileges key binds to a single string, not a
 * list.
 */
using System;

using Newtonsoft.Json;

namespace GaltaRen.Sense.Model
{
    public class ServiceClusterResponse
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("privileges")]
        public string Privileges { get; set; }
    }
}
