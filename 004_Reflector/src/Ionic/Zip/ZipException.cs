/*
 * Base exception for the zip code. It adds nothing to Exception, and its constructors only forward
 * a message, an inner exception or serialization data. Serializable lets it be serialized, and the
 * Guid gives it a fixed COM identity.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace Ionic.Zip {
    [Serializable]
    [Guid("ebc25cf6-9120-4283-b972-0e5520d00006")]
    public class ZipException : Exception {
        // Constructors
        public ZipException() {
        }

        public ZipException(string message) : base(message) {
        }

        protected ZipException(SerializationInfo info, StreamingContext context) : base(info, context) {
        }

        public ZipException(string message, Exception innerException) : base(message, innerException) {
        }
    }
}
