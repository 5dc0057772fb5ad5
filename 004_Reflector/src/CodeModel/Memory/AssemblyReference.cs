using System;
using Reflector.Comparison;

namespace Reflector.CodeModel.Memory
{
    /// <summary>
    /// The identity of a referenced assembly. Context is the module that holds the reference; it
    /// names the assembly manager and the folder used to resolve the reference.
    /// </summary>
    public class AssemblyReference : IAssemblyReference
    {
        private string name;
        private Version version;
        private string culture;
        private byte[] publicKey;
        private byte[] publicKeyToken;
        private byte[] hashValue;
        private bool retargetable;
        private IModule context;

        public int CompareTo(object obj)
        {
            IAssemblyReference reference = obj as IAssemblyReference;
            if (reference == null)
            {
                throw new ArgumentException("Argument must be an assembly name.", "obj");
            }
            return TypeEquivalence.CompareAssemblyReferences(this, reference);
        }

        /// <summary>
        /// Uses the manager's comparer when one is set (side-by-side versioning off), otherwise
        /// the full identity.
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
            IAssemblyManager manager = this.GetAssemblyManager();
            if ((manager != null) && (manager.Comparer != null))
            {
                return manager.Comparer.Equals(this, reference);
            }
            return TypeEquivalence.AreAssemblyReferencesEqual(this, reference);
        }

        public override int GetHashCode()
        {
            return (this.name != null) ? this.name.GetHashCode() : 0;
        }

        /// <summary>
        /// Asks the assembly manager of the context module, which returns a loaded match or asks
        /// its resolver. Null when there is no context or no manager.
        /// </summary>
        public IAssembly Resolve()
        {
            IAssemblyManager manager = this.GetAssemblyManager();
            return (manager != null) ? manager.Load(this, System.IO.Path.GetDirectoryName(this.context.Location)) : null;
        }

        public override string ToString()
        {
            return TypeEquivalence.GetAssemblyReferenceName(this);
        }

        private IAssemblyManager GetAssemblyManager()
        {
            if ((this.context == null) || (this.context.Assembly == null))
            {
                return null;
            }
            return this.context.Assembly.AssemblyManager;
        }

        public IModule Context
        {
            get { return this.context; }
            set { this.context = value; }
        }

        public string Culture
        {
            get { return this.culture; }
            set { this.culture = value; }
        }

        public byte[] HashValue
        {
            get { return this.hashValue; }
            set { this.hashValue = value; }
        }

        public string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }

        public byte[] PublicKey
        {
            get { return this.publicKey; }
            set { this.publicKey = value; }
        }

        /// <summary>
        /// Without a token of its own, a reference that has a public key (an assembly's own
        /// identity) gives the token of that key: the last 8 bytes of its SHA-1 hash, reversed.
        /// </summary>
        public byte[] PublicKeyToken
        {
            get
            {
                if ((this.publicKeyToken == null) && (this.publicKey != null))
                {
                    byte[] hash = (this.publicKey.Length != 0) ? new System.Security.Cryptography.SHA1Managed().ComputeHash(this.publicKey) : new byte[0];
                    byte[] token = new byte[System.Math.Min(8, hash.Length)];
                    for (int i = 0; i < token.Length; i++)
                    {
                        token[i] = hash[hash.Length - 1 - i];
                    }
                    return token;
                }
                return this.publicKeyToken;
            }
            set { this.publicKeyToken = value; }
        }

        public bool Retargetable
        {
            get { return this.retargetable; }
            set { this.retargetable = value; }
        }

        public Version Version
        {
            get { return this.version; }
            set { this.version = value; }
        }
    }
}
