/*
 * Exception type for a failed file move, derived from the message bus SkylineException; each of
 * its four constructors, including the protected serialization one, passes its arguments straight
 * to the base.
 */
using System;
using System.Runtime.Serialization;

namespace NationalInstruments.Skyline.FileMoving.Errors
{
    [Serializable]
    public class FileMoveFailedException : MessageBus.SkylineException
    {
        public FileMoveFailedException() : base()
        {
        }

        public FileMoveFailedException(string message) : base(message)
        {
        }

        public FileMoveFailedException(string message, Exception inner) : base(message, inner)
        {
        }

        protected FileMoveFailedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
