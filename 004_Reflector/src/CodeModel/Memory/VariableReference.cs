using System;

namespace Reflector.CodeModel.Memory
{
    /// <summary>
    /// A use of a local variable that points at its declaration.
    /// </summary>
    public class VariableReference : IVariableReference
    {
        private IVariableDeclaration variable;

        public VariableReference(IVariableDeclaration variable)
        {
            this.variable = variable;
        }

        public IVariableDeclaration Resolve()
        {
            return this.variable;
        }

        /// <summary>
        /// Two references, or a reference and a declaration, are equal when they resolve to
        /// equal declarations.
        /// </summary>
        public override bool Equals(object obj)
        {
            IVariableReference other = obj as IVariableReference;
            return (other != null) && object.Equals(this.variable, other.Resolve());
        }

        public override int GetHashCode()
        {
            return (this.variable != null) ? this.variable.GetHashCode() : 0;
        }

        public override string ToString()
        {
            return (this.variable != null) ? this.variable.ToString() : string.Empty;
        }
    }
}
