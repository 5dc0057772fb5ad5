/*
 * Holds a method reference as plain settable data: declaring type, name, token, calling
 * convention, this-flags, return type, parameters and generic arguments. Comparison, equality and
 * printing are handed to TypeEquivalence, and Resolve looks the method up among the methods of the
 * resolved declaring type. Parameters and GenericArguments are created on first read, while
 * ReturnType stays null until it is set.
 */
using System;
using Reflector.Comparison;

namespace Reflector.CodeModel.Memory
{
    /// <summary>
    /// A method named by declaring type, name and signature. Equality and order go through
    /// TypeEquivalence; Resolve finds the matching method in the resolved declaring type.
    /// </summary>
    public class MethodReference : IMethodReference
    {
        private IType declaringType;
        private string name;
        private int token;
        private MethodCallingConvention callingConvention;
        private bool hasThis;
        private bool explicitThis;
        private IMethodReturnType returnType;
        private IParameterDeclarationCollection parameters;
        private ITypeCollection genericArguments;
        private IMethodReference genericMethod;

        public int CompareTo(object obj)
        {
            // The same instance compares as 0; any non-reference argument, null included, throws
            // NotSupportedException.
            if (obj == this)
            {
                return 0;
            }
            IMethodReference reference = obj as IMethodReference;
            if (reference == null)
            {
                throw new NotSupportedException();
            }
            return TypeEquivalence.CompareMethodReferences(this, reference);
        }

        public override bool Equals(object obj)
        {
            if (object.ReferenceEquals(this, obj))
            {
                return true;
            }
            IMethodReference reference = obj as IMethodReference;
            // Any IMethodReference can be equal, including instance references and declarations,
            // as TypeEquivalence decides.
            return ((reference != null) && TypeEquivalence.AreMethodReferencesEqual(this, reference));
        }

        public override int GetHashCode()
        {
            // Hashes the name field directly, so hashing a reference whose name was never set
            // throws NullReferenceException.
            return this.name.GetHashCode();
        }

        /// <summary>
        /// Null when the declaring type does not resolve or has no method of this name and
        /// signature.
        /// </summary>
        public IMethodDeclaration Resolve()
        {
            // A declaring type that is not an ITypeReference, or one that does not resolve, ends
            // in null.
            ITypeReference typeReference = this.declaringType as ITypeReference;
            ITypeDeclaration type = (typeReference != null) ? typeReference.Resolve() : null;
            if (type != null)
            {
                // The first method in declaration order that TypeEquivalence.AreMethodNamesEqual
                // accepts is returned; later matches are never seen.
                foreach (IMethodDeclaration method in type.Methods)
                {
                    if (TypeEquivalence.AreMethodNamesEqual(this, method))
                    {
                        return method;
                    }
                }
            }
            return null;
        }

        public override string ToString()
        {
            return TypeEquivalence.GetMethodSignatureText(this);
        }

        public MethodCallingConvention CallingConvention
        {
            get { return this.callingConvention; }
            set { this.callingConvention = value; }
        }

        public IType DeclaringType
        {
            get { return this.declaringType; }
            set { this.declaringType = value; }
        }

        public bool ExplicitThis
        {
            get { return this.explicitThis; }
            set { this.explicitThis = value; }
        }

        public ITypeCollection GenericArguments
        {
            get
            {
                // An empty list on first read; InstantiateType treats an empty list as having no
                // method arguments.
                if (this.genericArguments == null)
                {
                    this.genericArguments = new TypeCollection();
                }
                return this.genericArguments;
            }
        }

        public IMethodReference GenericMethod
        {
            get { return this.genericMethod; }
            set { this.genericMethod = value; }
        }

        public bool HasThis
        {
            get { return this.hasThis; }
            set { this.hasThis = value; }
        }

        public string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }

        public IParameterDeclarationCollection Parameters
        {
            get
            {
                // Created on first read so callers can add parameters without supplying a
                // collection.
                if (this.parameters == null)
                {
                    this.parameters = new ParameterDeclarationCollection();
                }
                return this.parameters;
            }
        }

        public IMethodReturnType ReturnType
        {
            // No default object: reads return null until a return type is set.
            get { return this.returnType; }
            set { this.returnType = value; }
        }

        public int Token
        {
            get { return this.token; }
            set { this.token = value; }
        }
    }
}
