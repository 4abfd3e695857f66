/*
 * List of users plus the user item type; neither has JsonProperty attributes, so keys follow
 * property names under the active serializer settings.
 */
using System;
using System.Collections.Generic;

namespace GaltaRen.Sense.Model
{
    public class UserResponse : List<UserItem>
    {
    }

    /// <summary>
    /// User record with directory, roles as plain strings, inactive and blacklisted flags, and
    /// reusable tag items.
    /// </summary>
    public class UserItem
    {
        public Guid Id { get; set; }

        public DateTime ModifiedDate { get; set; }

        public string UserId { get; set; }

        public string UserDirectory { get; set; }

        public string Name { get; set; }

        public List<string> Roles { get; set; }

        public bool Inactive { get; set; }

        public bool Blacklisted { get; set; }

        public List<TagItem> Tags { get; set; }
    }
}
