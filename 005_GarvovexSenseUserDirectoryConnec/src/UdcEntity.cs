using System;
using System.Collections.Generic;

namespace Garvovex.Sense.UserDirectoryConnector
{
    /// <summary>
    /// Description of an Entity in Garvovex Sense. This could be a group or a person.
    /// </summary>
    public class UdcEntity
    {
        /// <summary>
        /// Account is normalized on set, so comparisons downstream can assume lower case without
        /// surrounding spaces.
        /// </summary>
        private string _account;
        /// <summary>
        /// Entities default to users; group records must set IsUser to false explicitly.
        /// </summary>
        private bool _isUser = true;
        private string _externalId;
        private string _userDirectory;

        /// <summary>
        /// Construct UdcEntity preset values.
        /// </summary>
        public UdcEntity()
        {
            
        }

        /// <summary>
        /// Account name (in the user directory) used to building unique IDs in Garvovex Sense. Not null! is case insensitive in UDC
        /// </summary>
        public string Account
        {
            get => _account;
            // Null and empty pass through unchanged; "  Alice " becomes "alice". A whitespace-only
            // value becomes "".
            set => _account = string.IsNullOrEmpty(value) ? value : value.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Attribute specifying the full name of the user. Optional! Could be null
        /// </summary>
        public string FullName { get; set; }

        /// <summary>
        /// Not initialized, so it is null until a caller assigns a set.
        /// </summary>
        public HashSet<UdcAttribute> Attributes { get; set; }

        /// <summary>
        /// <code>true</code> = Garvovex Sense (QRS) will sync this object as a "Person"
        /// <code>false</code> = Garvovex Sense (QRS) will sync this object as a "Group"
        /// </summary>
        public bool IsUser { get => _isUser; set => _isUser = value; }

        /// <summary>
        /// To define robust Garvovex Sense unique ID when more than one user directory link exist towards the same underling user directory set a ExternalId that
        /// will identify individual accounts. Defaults to Account.
        /// </summary>
        public string ExternalId { get => _externalId ?? Account; set => _externalId = value; }

        /// <summary>
        /// Set the UDC name for each user (i.e. localized display name).
        /// </summary>
        public string UserDirectory { get => _userDirectory; set => _userDirectory = value; }
    }
}
