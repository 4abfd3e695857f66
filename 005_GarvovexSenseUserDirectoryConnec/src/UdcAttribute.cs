using System;
using System.Collections.Generic;
using System.Globalization;

namespace Garvovex.Sense.UserDirectoryConnector
{
    /// <summary>
    /// Defines an enum all supported (reserved) attribute types. Custom attributes should be registered as <see cref="AttributeType.Custom" />.
    /// </summary>
    public enum AttributeType
    {
        /// <summary>
        /// Garvovex Sense user group membership.
        /// </summary>
        Group,
        /// <summary>
        /// Garvovex Sense user email.
        /// </summary>
        Email,
        /// <summary>
        /// Garvovex Sense user description.
        /// </summary>
        Description,
        /// <summary>
        /// Garvovex Sense user group member.
        /// </summary>
        Member,
        /// <summary>
        /// Custom type.
        /// </summary>
        Custom,
        /// <summary>
        /// Group membership as read from a member-of attribute.
        /// </summary>
        MemberOf,
        /// <summary>
        /// A value of no reserved type.
        /// </summary>
        INVALID
    }

    /// <summary>
    /// Holds an attribute for a user.
    /// </summary>
    public class UdcAttribute
    {
        /// <summary>
        /// Initial establishment of the enum <-> string constants mapping.
        /// </summary>
        private static readonly Dictionary<AttributeType, string> _typeEnumToString;

        /// <summary>
        /// Initial establishment of the enum <-> string constants mapping.
        /// </summary>
        private static readonly Dictionary<string, AttributeType> _typeStringToEnum;

        /// <summary>
        /// Static initializer constructor for the enum <-> string constants mapping.
        /// </summary>
        static UdcAttribute()
        {
            // Both maps are built from the enum itself, so adding an AttributeType member
            // automatically makes its name recognized.
            _typeEnumToString = new Dictionary<AttributeType, string>();
            _typeStringToEnum = new Dictionary<string, AttributeType>();

            foreach (var type in Enum.GetValues(typeof(AttributeType)))
            {
                // The enum name is the reserved string; e.g. AttributeType.Email maps to "Email"
                // and back.
                var typeStr = type.ToString();
                _typeEnumToString.Add((AttributeType)type, typeStr);
                _typeStringToEnum.Add(typeStr, (AttributeType)type);
            }
        }

        /// <summary>
        /// Type of attribute (as enum)
        /// </summary>
        public AttributeType TypeAsEnum { get; private set; }

        /// <summary>
        /// Type of attribute (as string)
        /// </summary>
        public string Type { get; private set; }

        /// <summary>
        /// Display name of attribute (optional)
        /// </summary>
        public string FullName { get; private set; }

        /// <summary>
        /// ID of attribute
        /// </summary>
        public string Id { get; private set; }

        /// <summary>
        /// Construct a new UdcAttribute
        /// </summary>
        public UdcAttribute(AttributeType type, string id, string fullName = null) : this(type, _typeEnumToString[type], id, fullName) { }

        /// <summary>
        /// Construct a new UdcAttribute
        /// </summary>
        public UdcAttribute(string type, string id, string fullName = null) : this(_typeStringToEnum.ContainsKey(type) ? _typeStringToEnum[type] : AttributeType.Custom, type, id, fullName) { }

        /// <summary>
        /// Construct a new UdcAttribute
        /// </summary>
        private UdcAttribute(AttributeType typeAsEnum, string type, string id, string fullName)
        {
            // Type keeps the caller's string, so a custom type keeps its own name while TypeAsEnum
            // is Custom.
            Type = type;
            Id = id;
            TypeAsEnum = typeAsEnum;
            // FullName defaults to Id, so ToString and display never show null when only an id is
            // given.
            FullName = fullName ?? id;
        }

        /// <inheritdoc/>
        public bool Equals(UdcAttribute other)
        {
            // Equality ignores FullName and TypeAsEnum; two attributes with the same type string
            // and id collapse in a HashSet.
            if (other is null) return false;
            if (ReferenceEquals(this, other)) return true;
            // Type comparison is ordinal and case-sensitive, so "email" and "Email" are distinct
            // attributes.
            return Equals(other.Type, Type) && Equals(other.Id, Id);
        }

        /// <inheritdoc/>
        public override bool Equals(object obj)
        {
            if (obj is null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Exact type match means a subclass instance never equals a UdcAttribute.
            if (obj.GetType() != typeof(UdcAttribute)) return false;
            return Equals((UdcAttribute)obj);
        }

        /// <inheritdoc/>
        public override int GetHashCode()
        {
            unchecked
            {
                // Combines the same two fields used by Equals, keeping hash and equality
                // consistent for HashSet storage.
                return ((Type != null ? Type.GetHashCode() : 0) * 397) ^ (Id != null ? Id.GetHashCode() : 0);
            }
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            // Labels FullName as Value in the output.
            return String.Format(CultureInfo.CurrentCulture, "<Type: {0}, Value: {1}, Id: {2}>", Type, FullName, Id);
        }
    }
}
