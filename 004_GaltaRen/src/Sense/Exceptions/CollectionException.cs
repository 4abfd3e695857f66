/*
 * Serializable exception type whose two-argument constructor only accepts an HttpRequestException
 * as the inner exception.
 */
using System;

namespace GaltaRen.Sense.Exceptions
{
    [Serializable]
    public class CollectionException : Exception
    {
        public CollectionException() { }

        public CollectionException(string message)
            : base(message) { }

        public CollectionException(string message, System.Net.Http.HttpRequestException inner)
            : base(message, inner) { }
    }
}
