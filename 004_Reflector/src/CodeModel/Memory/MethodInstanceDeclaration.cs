/*
 * Presents a bound generic method as a full method declaration by reading almost every member from
 * the resolved definition held in genericMethod, and by rebuilding parameters and return type with
 * type arguments substituted. Substitution draws on the generic arguments of the declaring type,
 * when that is a generic type instance, and on this object's own GenericArguments for the method.
 * The static helpers are shared with MethodInstanceReference, which passes itself as the argument
 * provider. GenericMethod, and DeclaringType where type arguments matter, must be set before other
 * members are read, because most getters dereference genericMethod.
 */
using System;
using Reflector.Comparison;

namespace Reflector.CodeModel.Memory
{
    /// <summary>
    /// A method seen through a generic type instance or with its own generic arguments bound.
    /// Everything is read from GenericMethod; the parameter and return types are substituted with
    /// the arguments of the declaring type instance and of this method. Setters other than
    /// DeclaringType and GenericMethod throw, because the instance mirrors its definition.
    /// </summary>
    public class MethodInstanceDeclaration : IMethodDeclaration
    {
        private IType declaringType;
        /// <summary>
        /// Always holds the result of Resolve on the value given to GenericMethod; it stays null
        /// until then, and most members throw NullReferenceException while it is null.
        /// </summary>
        private IMethodDeclaration genericMethod;
        /// <summary>
        /// Created on first read of GenericArguments; holds this method's own type arguments.
        /// </summary>
        private ITypeCollection genericArguments;

        public int CompareTo(object obj)
        {
            // The same instance compares as 0 without consulting TypeEquivalence.
            if (obj == this)
            {
                return 0;
            }
            IMethodReference reference = obj as IMethodReference;
            if (reference == null)
            {
                // Any object that is not a method reference, null included, cannot be ordered.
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
            // Any IMethodReference, not only another instance, can be equal; TypeEquivalence
            // decides.
            return ((reference != null) && TypeEquivalence.AreMethodReferencesEqual(this, reference));
        }

        public override int GetHashCode()
        {
            // Hashes by Name, which reads genericMethod, so hashing needs GenericMethod set.
            return this.Name.GetHashCode();
        }

        public IMethodDeclaration Resolve()
        {
            // Already a declaration, so resolving gives the object itself.
            return this;
        }

        public override string ToString()
        {
            return TypeEquivalence.GetMethodSignatureText(this);
        }

        /// <summary>
        /// Substitutes type arguments only for a generic type instance, and method arguments only
        /// when the method has any; otherwise the type is returned as it is.
        /// </summary>
        internal static IType InstantiateType(IType type, IType declaringType, IGenericArgumentProvider method)
        {
            ITypeReference typeReference = declaringType as ITypeReference;
            // Type arguments apply only when the declaring type is a type reference whose
            // GenericType is set; any other declaring type contributes none.
            IGenericArgumentProvider typeArguments = ((typeReference != null) && (typeReference.GenericType != null)) ? typeReference : null;
            // Method arguments apply only when the provider has at least one; a non-generic method
            // contributes none.
            IGenericArgumentProvider methodArguments = (method.GenericArguments.Count > 0) ? method : null;
            // With nothing to substitute, or a null type, the input comes back unchanged and the
            // instantiator is not called.
            if ((type == null) || ((typeArguments == null) && (methodArguments == null)))
            {
                return type;
            }
            return TypeInstantiator.InstantiateType(type, typeArguments, methodArguments);
        }

        internal static IParameterDeclarationCollection InstantiateParameters(IMethodReference method, IType declaringType, IGenericArgumentProvider arguments)
        {
            // Each call builds a new collection, so edits to the result do not change the method
            // it came from.
            IParameterDeclarationCollection parameters = new ParameterDeclarationCollection();
            foreach (IParameterDeclaration parameter in method.Parameters)
            {
                // Only the name, the substituted type and the attributes are set on the copy.
                ParameterDeclaration copy = new ParameterDeclaration();
                copy.Name = parameter.Name;
                copy.ParameterType = InstantiateType(parameter.ParameterType, declaringType, arguments);
                copy.Attributes.AddRange(parameter.Attributes);
                parameters.Add(copy);
            }
            return parameters;
        }

        internal static IMethodReturnType InstantiateReturnType(IMethodReference method, IType declaringType, IGenericArgumentProvider arguments)
        {
            // A new return type on each call, with its type substituted and the definition's
            // return attributes added.
            MethodReturnType returnType = new MethodReturnType();
            returnType.Type = InstantiateType(method.ReturnType.Type, declaringType, arguments);
            returnType.Attributes.AddRange(method.ReturnType.Attributes);
            return returnType;
        }

        public bool Abstract
        {
            get { return this.genericMethod.Abstract; }
            set { throw new NotSupportedException(); }
        }

        public ICustomAttributeCollection Attributes
        {
            // Returned from the definition without any substitution.
            get { return this.genericMethod.Attributes; }
        }

        public object Body
        {
            get { return this.genericMethod.Body; }
            set { throw new NotSupportedException(); }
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

        public string Documentation
        {
            get { return this.genericMethod.Documentation; }
            set { throw new NotSupportedException(); }
        }

        public bool ExplicitThis
        {
            get { return this.genericMethod.ExplicitThis; }
            set { throw new NotSupportedException(); }
        }

        public bool Final
        {
            get { return this.genericMethod.Final; }
            set { throw new NotSupportedException(); }
        }

        public ITypeCollection GenericArguments
        {
            get
            {
                // Created on first read, so a method with no bound arguments reports an empty list
                // and InstantiateType skips method substitution for it.
                if (this.genericArguments == null)
                {
                    this.genericArguments = new TypeCollection();
                }
                return this.genericArguments;
            }
        }

        /// <summary>
        /// Stores the resolved declaration, because the other members read it.
        /// </summary>
        public IMethodReference GenericMethod
        {
            get { return this.genericMethod; }
            // Resolving here lets the getters read declaration members; a reference that does not
            // resolve leaves the field null, and a null value throws at once.
            set { this.genericMethod = value.Resolve(); }
        }

        public bool HasThis
        {
            get { return this.genericMethod.HasThis; }
            set { throw new NotSupportedException(); }
        }

        public bool HideBySignature
        {
            get { return this.genericMethod.HideBySignature; }
            set { throw new NotSupportedException(); }
        }

        public string Name
        {
            get { return this.genericMethod.Name; }
            set { throw new NotSupportedException(); }
        }

        public bool NewSlot
        {
            get { return this.genericMethod.NewSlot; }
            set { throw new NotSupportedException(); }
        }

        public IMethodReferenceCollection Overrides
        {
            // Passed through as the definition holds them, without substitution.
            get { return this.genericMethod.Overrides; }
        }

        public IParameterDeclarationCollection Parameters
        {
            // Passes this object as the method argument provider, so its GenericArguments fill the
            // method's type parameters; a new collection is built on every read.
            get { return InstantiateParameters(this.genericMethod, this.declaringType, this); }
        }

        public IMethodReturnType ReturnType
        {
            // Built anew on every read from the definition's return type, with both sets of
            // arguments substituted.
            get { return InstantiateReturnType(this.genericMethod, this.declaringType, this); }
            set { throw new NotSupportedException(); }
        }

        public bool RuntimeSpecialName
        {
            get { return this.genericMethod.RuntimeSpecialName; }
            set { throw new NotSupportedException(); }
        }

        public bool SpecialName
        {
            get { return this.genericMethod.SpecialName; }
            set { throw new NotSupportedException(); }
        }

        public bool Static
        {
            get { return this.genericMethod.Static; }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// The definition's token, not one of its own.
        /// </summary>
        public int Token
        {
            get { return this.genericMethod.Token; }
        }

        public bool Virtual
        {
            get { return this.genericMethod.Virtual; }
            set { throw new NotSupportedException(); }
        }

        public MethodVisibility Visibility
        {
            get { return this.genericMethod.Visibility; }
            set { throw new NotSupportedException(); }
        }
    }
}
