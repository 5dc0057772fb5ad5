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

        public override string ToString()
        {
            return (this.variable != null) ? this.variable.ToString() : string.Empty;
        }
    }
}
