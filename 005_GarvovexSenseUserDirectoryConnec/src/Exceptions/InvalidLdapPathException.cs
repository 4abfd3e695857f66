/*
 * Forwards every constructor unchanged to UdcException and adds no members, so it is a separate
 * catchable type that keeps the base behaviour: Message is resolved through the localized resource
 * in invariant culture, and StatusCode falls back to InternalServerError.
 */
using System;
using System.Linq.Expressions;
using System.Runtime.Serialization;

namespace Garvovex.Sense.UserDirectoryConnector.Exceptions
{
    [Serializable]
    public class InvalidLdapPathException : UdcException
    {
        public InvalidLdapPathException() { }
        public InvalidLdapPathException(string message) : base(message) { }
        public InvalidLdapPathException(string message, Exception innerException) : base(message, innerException) { }
        public InvalidLdapPathException(Exception innerException) : base(innerException) { }
        public InvalidLdapPathException(Expression<Func<string>> localizedMessage) : base(localizedMessage) { }
        public InvalidLdapPathException(UdcLocalizedResource localizedMessage) : base(localizedMessage) { }
        public InvalidLdapPathException(Expression<Func<string>> localizedMessage, Exception innerException) : base(localizedMessage, innerException) { }
        public InvalidLdapPathException(UdcLocalizedResource localizedMessage, Exception innerException) : base(localizedMessage, innerException) { }
        /// <summary>
        /// Used during deserialization; the base constructor restores LocalizedResource and
        /// StatusCode as written by GetObjectData.
        /// </summary>
        protected InvalidLdapPathException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
