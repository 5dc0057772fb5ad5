/*
 * Exception type derived from ZipException, so any handler for ZipException also catches it. Its
 * constructors only pass a message, an inner exception or serialization data to the base class.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace Ionic.Zip {
    [Serializable]
    [Guid("ebc25cf6-9120-4283-b972-0e5520d00007")]
    public class BadStateException : ZipException {
        // Constructors
        public BadStateException() {
        }

        public BadStateException(string message) : base(message) {
        }

        protected BadStateException(SerializationInfo info, StreamingContext context) : base(info, context) {
        }

        public BadStateException(string message, Exception innerException) : base(message, innerException) {
        }
    }
}
