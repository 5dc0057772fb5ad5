using System;

namespace Reflector.CodeModel.Memory
{
    /// <summary>
    /// A local variable. It is its own reference, so Resolve returns this instance.
    /// </summary>
    public class VariableDeclaration : IVariableDeclaration, IDynamicVariableDeclaration
    {
        private string name;
        private int identifier;
        private int token;
        private IType variableType;
        private bool pinned;
        private bool symbol;
        private bool dynamic;
        private bool introducedViaAnonymousMethod;

        public IVariableDeclaration Resolve()
        {
            return this;
        }

        public override string ToString()
        {
            return this.name;
        }

        /// <summary>
        /// Identifier, name, type and pinned state must match, as for a variable read from
        /// metadata, so a cloned body equals its source. A reference is compared by the
        /// declaration it resolves to.
        /// </summary>
        public override bool Equals(object obj)
        {
            IVariableReference reference = obj as IVariableReference;
            IVariableDeclaration other = (reference != null) ? reference.Resolve() : null;
            return (other != null) && (this.identifier == other.Identifier) && (this.name == other.Name)
                && object.Equals(this.variableType, other.VariableType) && (this.pinned == other.Pinned);
        }

        public override int GetHashCode()
        {
            return (this.name == null) ? 0 : this.name.GetHashCode();
        }

        public bool Dynamic
        {
            get { return this.dynamic; }
            set { this.dynamic = value; }
        }

        public int Identifier
        {
            get { return this.identifier; }
            set { this.identifier = value; }
        }

        public bool IntroducedViaAnonymousMethod
        {
            get { return this.introducedViaAnonymousMethod; }
            set { this.introducedViaAnonymousMethod = value; }
        }

        public string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }

        public bool Pinned
        {
            get { return this.pinned; }
            set { this.pinned = value; }
        }

        /// <summary>
        /// True when the name comes from debug symbols rather than being generated.
        /// </summary>
        public bool Symbol
        {
            get { return this.symbol; }
            set { this.symbol = value; }
        }

        public int Token
        {
            get { return this.token; }
            set { this.token = value; }
        }

        public IType VariableType
        {
            get { return this.variableType; }
            set { this.variableType = value; }
        }
    }
}
