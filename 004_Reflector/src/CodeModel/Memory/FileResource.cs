using System;

namespace Reflector.CodeModel.Memory
{
    /// <summary>
    /// A resource kept in a separate file of the assembly, at Offset in that file. Resources sort by name.
    /// </summary>
    public class FileResource : IFileResource
    {
        private IModule module;
        private string name;
        private ResourceVisibility visibility;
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

        public int CompareTo(object obj)
        {
            IResource resource = obj as IResource;
            if (resource == null)
            {
                throw new ArgumentException("Argument must be a resource.", "obj");
            }
            return string.Compare(this.name, resource.Name, StringComparison.Ordinal);
        }

        public override string ToString()
        {
            return this.name;
        }

        public IModule Module
        {
            get { return this.module; }
            set { this.module = value; }
        }

        public string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }

        public ResourceVisibility Visibility
        {
            get { return this.visibility; }
            set { this.visibility = value; }
        }
    }
}
