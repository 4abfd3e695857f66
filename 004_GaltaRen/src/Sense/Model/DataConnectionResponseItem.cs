/*
 * JSON shape of one data connection entry, with Newtonsoft attributes mapping lowercase keys,
 * including the single-word connectionstring, onto these properties.
 */
using System;

using Newtonsoft.Json;


namespace GaltaRen.Sense.Model
{
    public class DataConnectionResponseItem
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("connectionstring")]
        public string ConnectionString { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }
    }
}
