/*
 * Has the same constructor set as the LDAP-path exception, all forwarded to UdcException; only the
 * default HTTP status differs.
 */
using System;
using System.Linq.Expressions;
using System.Net;
using System.Runtime.Serialization;

namespace Garvovex.Sense.UserDirectoryConnector.Exceptions
{
    [Serializable]
    public class InvalidUserInputException : UdcException
    {
        public InvalidUserInputException() { }
        public InvalidUserInputException(string message) : base(message) { }
        public InvalidUserInputException(string message, Exception innerException) : base(message, innerException) { }
        public InvalidUserInputException(Exception innerException) : base(innerException) { }
        /// <summary>
        /// The expression is stored unevaluated and turned into text only when Message is read.
        /// </summary>
        public InvalidUserInputException(Expression<Func<string>> localizedMessage) : base(localizedMessage) { }
        public InvalidUserInputException(UdcLocalizedResource localizedMessage) : base(localizedMessage) { }
        public InvalidUserInputException(Expression<Func<string>> localizedMessage, Exception innerException) : base(localizedMessage, innerException) { }
        public InvalidUserInputException(UdcLocalizedResource localizedMessage, Exception innerException) : base(localizedMessage, innerException) { }
        protected InvalidUserInputException(SerializationInfo info, StreamingContext context) : base(info, context) { }
        /// <summary>
        /// The StatusCode getter reads this only while no status has been assigned, so a thrown
        /// instance reports 400 Bad Request unless a caller sets StatusCode; a deserialized one
        /// keeps its stored value.
        /// </summary>
        protected override HttpStatusCode DefaultStatusCode => HttpStatusCode.BadRequest;
    }
}
