/*
 * Exception type for root path JSON that cannot be accepted, derived from SkylineException; each
 * of its four constructors forwards to the base, and the protected one supports deserialization.
 */
using System;
using System.Runtime.Serialization;

namespace NationalInstruments.Skyline.FileMoving.Errors
{
    [Serializable]
    public class InvalidRootPathJsonException : MessageBus.SkylineException
    {
        public InvalidRootPathJsonException() : base()
        {
        }

        public InvalidRootPathJsonException(string message) : base(message)
        {
        }

        public InvalidRootPathJsonException(string message, Exception inner) : base(message, inner)
        {
        }

        protected InvalidRootPathJsonException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
