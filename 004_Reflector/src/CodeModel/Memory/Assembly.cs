/*
 * Keeps an assembly's manager, location, kind, hash algorithm, entry point and three collections
 * that are created on first read. Equals first looks for a comparer on the manager set directly on
 * this object. Without one it compares full identity through TypeEquivalence. Hashing stays on the
 * name hash inherited from AssemblyReference, and Resolve returns the object itself instead of
 * going through a manager.
 */
using System;
using Reflector.Comparison;

namespace Reflector.CodeModel.Memory
{
    /// <summary>
    /// In-memory assembly: an assembly reference that holds its modules and resources. It has no
    /// load error, so Status is always null, and it resolves to itself.
    /// </summary>
    public class Assembly : AssemblyReference, IAssembly
    {
        /// <summary>
        /// This field is set through the AssemblyManager property. Equals reads it here instead of
        /// through the Context module, unlike the base class.
        /// </summary>
        private IAssemblyManager assemblyManager;
        private string location;
        private AssemblyType type;
        private HashAlgorithm hashAlgorithm;
        private IMethodDeclaration entryPoint;
        private ICustomAttributeCollection attributes;
        private IModuleCollection modules;
        private IResourceCollection resources;

        /// <summary>
        /// A reference to this same object is equal without any further checks. A non-reference
        /// argument, including null, is never equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (object.ReferenceEquals(this, obj))
            {
                return true;
            }
            IAssemblyReference reference = obj as IAssemblyReference;
            if (reference == null)
            {
                return false;
            }
            // When a comparer is set, that comparer alone decides equality. It can treat
            // references as equal that full identity would tell apart.
            if ((this.assemblyManager != null) && (this.assemblyManager.Comparer != null))
            {
                return this.assemblyManager.Comparer.Equals(this, reference);
            }
            return TypeEquivalence.AreAssemblyReferencesEqual(this, reference);
        }

        /// <summary>
        /// The hash is the inherited name hash, so any comparer used by Equals must only equate
        /// references with the same name, or hashed lookups will miss.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// This method hides the base method with new. A call through a variable typed as
        /// AssemblyReference runs the base version, which asks the manager instead.
        /// </summary>
        public new IAssembly Resolve()
        {
            return this;
        }

        public IAssemblyManager AssemblyManager
        {
            get { return this.assemblyManager; }
            set { this.assemblyManager = value; }
        }

        /// <summary>
        /// Created empty on first read and never replaced. Having no setter, callers fill the
        /// returned collection itself.
        /// </summary>
        public ICustomAttributeCollection Attributes
        {
            get
            {
                if (this.attributes == null)
                {
                    this.attributes = new CustomAttributeCollection();
                }
                return this.attributes;
            }
        }

        public IMethodDeclaration EntryPoint
        {
            get { return this.entryPoint; }
            set { this.entryPoint = value; }
        }

        public HashAlgorithm HashAlgorithm
        {
            get { return this.hashAlgorithm; }
            set { this.hashAlgorithm = value; }
        }

        public string Location
        {
            get { return this.location; }
            set { this.location = value; }
        }

        /// <summary>
        /// Created empty on the first read, so the property never returns null. Modules are added
        /// to this same instance.
        /// </summary>
        public IModuleCollection Modules
        {
            get
            {
                if (this.modules == null)
                {
                    this.modules = new ModuleCollection();
                }
                return this.modules;
            }
        }

        /// <summary>
        /// Like Modules, this collection is created once on first read and then shared by every
        /// caller.
        /// </summary>
        public IResourceCollection Resources
        {
            get
            {
                if (this.resources == null)
                {
                    this.resources = new ResourceCollection();
                }
                return this.resources;
            }
        }

        public string Status
        {
            get { return null; }
        }

        public AssemblyType Type
        {
            get { return this.type; }
            set { this.type = value; }
        }
    }
}
