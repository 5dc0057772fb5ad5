/*
 * Stands for a generic method bound to concrete method arguments. Name, calling convention, token
 * and the this-flags come from the genericMethod reference as given, while parameters and return
 * type are rebuilt through MethodInstanceDeclaration's helpers with the arguments substituted.
 * Resolve turns it into a MethodInstanceDeclaration carrying the same declaring type and
 * arguments. GenericMethod must be set before most members are read.
 */
using System;
using Reflector.Comparison;

namespace Reflector.CodeModel.Memory
{
    /// <summary>
    /// A generic method with concrete method arguments, such as M&lt;int&gt;. Name and signature
    /// come from GenericMethod, with the arguments substituted, and cannot be set here.
    /// </summary>
    public class MethodInstanceReference : IMethodReference
    {
        private IType declaringType;
        /// <summary>
        /// Kept exactly as given, unlike in the declaration, which stores the resolved form.
        /// </summary>
        private IMethodReference genericMethod;
        private ITypeCollection genericArguments;

        public int CompareTo(object obj)
        {
            if (obj == this)
            {
                return 0;
            }
            // Ordering and equality go through TypeEquivalence; a non-reference argument, null
            // included, throws NotSupportedException.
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
            return ((reference != null) && TypeEquivalence.AreMethodReferencesEqual(this, reference));
        }

        public override int GetHashCode()
        {
            // Reads Name from genericMethod, so hashing requires GenericMethod set.
            return this.Name.GetHashCode();
        }

        /// <summary>
        /// Builds the instance declaration, or returns null when the generic method does not
        /// resolve.
        /// </summary>
        public IMethodDeclaration Resolve()
        {
            // Resolution goes through the generic definition first; the arguments are attached to
            // the result afterwards.
            IMethodDeclaration method = this.genericMethod.Resolve();
            if (method == null)
            {
                return null;
            }
            // A new declaration on every call, so two Resolve calls give distinct objects.
            MethodInstanceDeclaration declaration = new MethodInstanceDeclaration();
            declaration.DeclaringType = this.declaringType;
            declaration.GenericMethod = method;
            // Adds the current arguments to the declaration's own list; arguments added here later
            // do not reach that declaration.
            declaration.GenericArguments.AddRange(this.GenericArguments);
            return declaration;
        }

        public override string ToString()
        {
            return TypeEquivalence.GetMethodSignatureText(this);
        }

        public MethodCallingConvention CallingConvention
        {
            get { return this.genericMethod.CallingConvention; }
            set { throw new NotSupportedException(); }
        }

        public IType DeclaringType
        {
            get { return this.declaringType; }
            set { this.declaringType = value; }
        }

        public bool ExplicitThis
        {
            get { return this.genericMethod.ExplicitThis; }
            set { throw new NotSupportedException(); }
        }

        public ITypeCollection GenericArguments
        {
            get
            {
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
            get { return this.genericMethod.HasThis; }
            set { throw new NotSupportedException(); }
        }

        public string Name
        {
            get { return this.genericMethod.Name; }
            set { throw new NotSupportedException(); }
        }

        public IParameterDeclarationCollection Parameters
        {
            // Passes this as the argument provider, so its GenericArguments replace the method's
            // type parameters; a new collection is built on each read.
            get { return MethodInstanceDeclaration.InstantiateParameters(this.genericMethod, this.declaringType, this); }
        }

        public IMethodReturnType ReturnType
        {
            // Built anew on each read with the same substitution as the parameters.
            get { return MethodInstanceDeclaration.InstantiateReturnType(this.genericMethod, this.declaringType, this); }
            set { throw new NotSupportedException(); }
        }

        public int Token
        {
            get { return this.genericMethod.Token; }
        }
    }
}
