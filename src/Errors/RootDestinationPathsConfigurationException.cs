/*
 * Exception type for an invalid set of allowed root destination paths.
 * FileMovingHelper.TrySetConfiguration catches it, logs its message and inner exception, and maps
 * it to an error code. Its constructors only forward to the base.
 */
using System;
using System.Runtime.Serialization;

namespace NationalInstruments.Skyline.FileMoving.Errors
{
    [Serializable]
    public class RootDestinationPathsConfigurationException : MessageBus.SkylineException
    {
        public RootDestinationPathsConfigurationException() : base()
        {
        }

        public RootDestinationPathsConfigurationException(string message) : base(message)
        {
        }

        public RootDestinationPathsConfigurationException(string message, Exception inner) : base(message, inner)
        {
        }

        protected RootDestinationPathsConfigurationException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
