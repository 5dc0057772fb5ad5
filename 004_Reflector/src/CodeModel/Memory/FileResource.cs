using System;

namespace Reflector.CodeModel.Memory
{
    /// <summary>
    /// A resource kept in a separate file of the assembly, at Offset in that file.
    /// </summary>
    public class FileResource : Resource, IFileResource
    {
        private string location;
        private int offset;
        private byte[] hashValue;

        public byte[] HashValue
        {
            get { return this.hashValue; }
            set { this.hashValue = value; }
        }

        public string Location
        {
            get { return this.location; }
            set { this.location = value; }
        }

        public int Offset
        {
            get { return this.offset; }
            set { this.offset = value; }
        }
    }
}
