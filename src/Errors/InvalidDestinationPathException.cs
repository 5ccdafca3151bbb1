/*
 * Exception type for a destination path that is rejected, derived from the message bus
 * SkylineException; its four constructors pass their arguments unchanged to the base, including
 * the protected one used for serialization.
 */
using System;
using System.Runtime.Serialization;

namespace NationalInstruments.Skyline.FileMoving.Errors
{
    [Serializable]
    public class InvalidDestinationPathException : MessageBus.SkylineException
    {
        public InvalidDestinationPathException() : base()
        {
        }

        public InvalidDestinationPathException(string message) : base(message)
        {
        }

        public InvalidDestinationPathException(string message, Exception inner) : base(message, inner)
        {
        }

        protected InvalidDestinationPathException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
