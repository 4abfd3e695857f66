/*
 * Security rule payload without JsonProperty attributes, so its JSON keys follow the property
 * names unless the serializer settings in use rename them; Tags reuses TagItem.
 */
using System;
using System.Collections.Generic;

namespace GaltaRen.Sense.Model
{
    public class SecurityRuleRequest
    {
        public Guid Id { get; set; }

        public DateTime ModifiedDate { get; set; }

        public string Category { get; set; }

        public string Name { get; set; }

        public string Rule { get; set; }

        public string ResourceFilter { get; set; }

        public SecurityActions Actions { get; set; }

        public string Comment { get; set; }

        public SecurityRuleContext RuleContext { get; set; }

        public List<TagItem> Tags { get; set; }
    }
}
