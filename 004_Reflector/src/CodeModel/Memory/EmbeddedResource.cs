using System;

namespace Reflector.CodeModel.Memory
{
    /// <summary>
    /// A resource whose bytes are stored in the module.
    /// </summary>
    public class EmbeddedResource : Resource, IEmbeddedResource
    {
        private byte[] value;

        public byte[] Value
        {
            get { return this.value; }
            set { this.value = value; }
        }
    }
}
