/*
 * Holds the name, module and visibility common to resource subclasses. Resource itself overrides
 * neither Equals nor GetHashCode, so equality stays by reference unless a subclass changes it.
 */
using System;

namespace Reflector.CodeModel.Memory
{
    /// <summary>
    /// Shared part of EmbeddedResource and FileResource. Resources sort by name.
    /// </summary>
    public abstract class Resource : IResource
    {
        private IModule module;
        private string name;
        private ResourceVisibility visibility;

        public int CompareTo(object obj)
        {
            IResource resource = obj as IResource;
            if (resource == null)
            {
                // A non-resource argument throws ArgumentException rather than sorting last.
                throw new ArgumentException("Argument must be a resource.", "obj");
            }
            // Ordinal and case-sensitive: "B.resources" sorts before "a.resources" because 'B' is
            // 66 and 'a' is 97, and a null name sorts before any string.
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
