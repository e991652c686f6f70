/*
 * Exception type for failures in the HTTP request and response code, with the three standard
 * constructors plus the serialization constructor, each passing straight to the base class.
 */
using System;
using System.Runtime.Serialization;

namespace Launchie.HTTP
{
    /// <summary>
    /// Exception thrown by the HTTP classes
    /// </summary>
    public class HTTPException : Exception, ISerializable
    {
        public HTTPException()
        { }

        public HTTPException(String message)
            : base(message)
        { }

        public HTTPException(String message, Exception innerException)
            : base(message, innerException)
        { }

        /// <summary>
        /// Used when deserializing; the base class restores the message and inner exception from
        /// the serialized data.
        /// </summary>
        protected HTTPException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
    }
}
