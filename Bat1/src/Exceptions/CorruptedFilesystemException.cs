/*
 * Declares a serializable exception type that adds no fields of its own and carries only a message
 * and an optional inner exception. The protected constructor rebuilds an instance from serialized
 * data.
 */
using System;

namespace Bat1.Exceptions
{
    [Serializable()]
    public class CorruptedFilesystemException : Exception
    {
        public CorruptedFilesystemException() { }
        public CorruptedFilesystemException(string message) : base(message) { }
        public CorruptedFilesystemException(string message, Exception innerException) : base(message, innerException) { }

        protected CorruptedFilesystemException(System.Runtime.Serialization.SerializationInfo serializationInfo, System.Runtime.Serialization.StreamingContext streamingContext) : base(serializationInfo, streamingContext)
        {
        }
    }
}
