using System;
using System.Globalization;
using System.Linq.Expressions;
using System.Net;
using System.Runtime.Serialization;

namespace Garvovex.Sense.UserDirectoryConnector.Exceptions
{
    /// <summary>
    /// Base exception that should be used when using UDC to connect infomation. Will also be used by the Loader to connect messages to the premade exception handling in infrastucture.
    /// </summary>
    [Serializable]
    public class UdcException : Exception
    {
        /// <summary>
        /// Nullable so an unset status falls back to the subclass's DefaultStatusCode on first
        /// read.
        /// </summary>
        private HttpStatusCode? _statusCode;

        public UdcException() { }
        /// <summary>
        /// Plain messages are wrapped as a lambda, so they flow through the same localization path
        /// and print verbatim.
        /// </summary>
        public UdcException(string message) : this(() => message) { }
        public UdcException(string message, Exception innerException) : this(() => message, innerException) { }
        /// <summary>
        /// Leaves LocalizedResource null, so this exception's own text is empty and only a
        /// UdcException inner message shows.
        /// </summary>
        public UdcException(Exception innerException) : base(null, innerException) { }

        protected UdcException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            // Reads back the exact names written in GetObjectData; renaming either property breaks
            // deserialization of stored data.
            LocalizedResource = (UdcLocalizedResource) info.GetValue(nameof(LocalizedResource), typeof(UdcLocalizedResource));
            StatusCode = (HttpStatusCode) info.GetInt32(nameof(StatusCode));
        }

        public UdcException(Expression<Func<string>> localizedMessage)
        {
            LocalizedResource = new UdcLocalizedResource(localizedMessage);
        }

        public UdcException(UdcLocalizedResource localizedMessage)
        {
            LocalizedResource = localizedMessage;
        }

        public UdcException(Expression<Func<string>> localizedMessage, Exception innerException) : base(null, innerException)
        {
            LocalizedResource = new UdcLocalizedResource(localizedMessage);
        }

        public UdcException(UdcLocalizedResource localizedMessage, Exception innerException) : base(null, innerException)
        {
            LocalizedResource = localizedMessage;
        }

        /// <summary>
        /// Localized resource item.
        /// </summary>
        public UdcLocalizedResource LocalizedResource { get; }

        /// <summary>
        /// Message of exception.
        /// </summary>
        public override string Message => GetLocalizedMessage(CultureInfo.InvariantCulture);

        /// <summary>
        /// Used to define a specific default error code on the runtime of an exception.
        /// </summary>
        protected virtual HttpStatusCode DefaultStatusCode => HttpStatusCode.InternalServerError;

        /// <summary>
        /// Http Response Status Code that should be used if this exception is propagated.
        /// </summary>
        public HttpStatusCode StatusCode
        {
            // The first read caches the default, so later reads keep it even if the virtual
            // default would change.
            get => _statusCode ??= DefaultStatusCode;
            set => _statusCode = value;
        }

        /// <summary>
        /// True if a localized text exist for the key defined using SharedResource.
        /// </summary>
        public virtual bool IsLocalizable => LocalizedResource?.IsLocalizable ?? false;

        /// <inheritdoc />
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Base data is written first, then the two extra fields the serialization constructor
            // expects.
            base.GetObjectData(info, context);
            info.AddValue(nameof(LocalizedResource), LocalizedResource);
            info.AddValue(nameof(StatusCode), (int) StatusCode);
        }

        /// <summary>
        /// Retrieve the defined message in the supplied culture.
        /// </summary>
        /// <param name="cultureInfo">The culture this exception message should be localized into.</param>
        public virtual string GetLocalizedMessage(CultureInfo cultureInfo)
        {
            // Null when there is no LocalizedResource; GetText itself returns "" for a missing or
            // null-valued message.
            var message = LocalizedResource?.GetText(cultureInfo);

            // If there is an inner exception, append its message after this one's message.
            var innerMessage = (InnerException as UdcException)?.GetLocalizedMessage(cultureInfo);
            // Only UdcException inners are chained; other inner exceptions are left out of the
            // message.
            if (innerMessage != null)
            {
                // E.g. "Sync failed" with inner "Bad path" gives "Sync failed -> Bad path".
                message = (message != null ? message + " -> " : string.Empty) + innerMessage;
            }

            return message;
        }
    }
}
