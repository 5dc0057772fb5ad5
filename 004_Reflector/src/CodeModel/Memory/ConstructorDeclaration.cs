using System;

namespace Reflector.CodeModel.Memory
{
    /// <summary>
    /// An instance constructor: a method declaration that may call a base or sibling constructor
    /// first, held in Initializer.
    /// </summary>
    public class ConstructorDeclaration : MethodDeclaration, IConstructorDeclaration
    {
        private IMethodInvokeExpression initializer;

        public IMethodInvokeExpression Initializer
        {
            get { return this.initializer; }
            set { this.initializer = value; }
        }
    }
}
