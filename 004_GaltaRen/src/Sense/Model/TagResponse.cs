/*
 * List of tags plus the TagItem type that rules, users and virtual proxies reuse for their tag
 * lists.
 */
using System;
using System.Collections.Generic;

namespace GaltaRen.Sense.Model
{
    public class TagResponse : List<TagItem>
    {
    }

    public class TagItem
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public DateTime ModifiedDate { get; set; }
    }
}
