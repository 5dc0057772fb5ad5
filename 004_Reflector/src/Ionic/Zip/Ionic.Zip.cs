/*
 * Two serializable exception types for zip handling, one for a wrong password and one for a CRC
 * mismatch, both derived from ZipException and carrying fixed COM GUIDs.
 */
namespace Ionic.Zip {
    [System.Serializable]
    [System.Runtime.InteropServices.GuidAttribute("ebc25cf6-9120-4283-b972-0e5520d0000B")]
    public class BadPasswordException : ZipException {
        public BadPasswordException() {
        }
        public BadPasswordException(string message) : base(message) {
        }
        /// <summary>
        /// Used when an instance is deserialized; passes the stored data on to the base exception.
        /// </summary>
        protected BadPasswordException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) {
        }
    }
    [System.Serializable]
    [System.Runtime.InteropServices.GuidAttribute("ebc25cf6-9120-4283-b972-0e5520d00009")]
    public class BadCrcException : ZipException {
        public BadCrcException() {
        }
        public BadCrcException(string message) : base(message) {
        }
        protected BadCrcException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) {
        }
    }
}
