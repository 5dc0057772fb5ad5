/*
 * Provides equality, ordering and display text for code-model entities: types, fields, methods,
 * events, properties, assembly references and array types. AreTypesEquivalent checks the kind of
 * both operands (named type, array, pointer, by-ref, modifier, function pointer, generic parameter
 * or argument) and hands each case to a narrower check. It recurses when a generic argument
 * resolves to another type. During one outermost call it keeps a per-thread set of pairs already
 * found equivalent; the set is created at depth zero and dropped when the depth returns to zero.
 * The Compare methods order entities by checking their parts in a fixed priority.
 */
using System;
using System.Collections.Generic;
using Reflector;
using Reflector.CodeModel;

namespace Reflector.Comparison
{
    /// <summary>
    /// Apart from two thread-static fields the class holds no state, so calls on different threads
    /// never share a visited-pair set.
    /// </summary>
    internal sealed class TypeEquivalence
    {
        /// <summary>
        /// Nesting depth of AreTypesEquivalent on this thread. Each call increments it inside its
        /// try block and decrements it in finally, so it returns to zero even when a comparison
        /// throws.
        /// </summary>
        [ThreadStatic] private static int recursionDepth;
        /// <summary>
        /// Pairs found equivalent during the current outermost call, matched by reference identity
        /// through PairComparer. It is null between outermost calls, and (a, b) and (b, a) are
        /// separate entries.
        /// </summary>
        [ThreadStatic] private static HashSet<KeyValuePair<IType, IType>> visitedPairs;

        #region TypeComparer

        /// <summary>
        /// Returns true when both types are the same kind and that kind's check passes. Mixed kinds
        /// give false, except when one side is a generic argument that resolves to a type; that
        /// type is then compared against the other side.
        /// </summary>
        internal static bool AreTypesEquivalent( IType p0, IType p1 )
        {
            // Only the outermost call starts a fresh set, so nested calls made for generic
            // arguments share the memo of the call that began them.
            if (recursionDepth == 0)
            {
                visitedPairs = new HashSet<KeyValuePair<IType, IType>>( new PairComparer() );
            }

            // A pair already recorded as equivalent returns at once, before the depth is touched.
            // Only true results are recorded, so a false outcome is always computed again.
            if (visitedPairs.Contains( new KeyValuePair<IType, IType>( p0, p1 ) ))
            {
                return true;
            }

            try
            {
                // The increment sits inside the try so that the finally block always undoes it.
                recursionDepth++;

                ITypeReference reference0 = p0 as ITypeReference;
                ITypeReference reference1 = p1 as ITypeReference;
                if ((reference0 != null) && (reference1 != null))
                {
                    // Both operands are named types, so AreTypeReferencesEqual decides and a true
                    // result is remembered.
                    return CacheResult( p0, p1, AreTypeReferencesEqual( reference0, reference1 ) );
                }

                IArrayType type0 = p0 as IArrayType;
                IArrayType type1 = p1 as IArrayType;
                if ((type0 != null) && (type1 != null))
                {
                    // Element types are compared through their own Equals first, then rank, then
                    // each dimension's bounds.
                    if (!type0.ElementType.Equals( type1.ElementType ))
                        return false;

                    // Arrays of different rank are never equivalent, and every dimension must have
                    // an identical lower bound.
                    int length = type0.Dimensions.Count;
                    if (length != type1.Dimensions.Count)
                        return false;

                    for (int i = 0; i < length; i++)
                    {
                        if (type0.Dimensions[i].LowerBound != type1.Dimensions[i].LowerBound)
                            return false;

                        if (type0.Dimensions[i].UpperBound < type1.Dimensions[i].UpperBound)
                            return false;
                    }

                    return CacheResult( p0, p1, true );
                }

                IPointerType type2 = p0 as IPointerType;
                IPointerType type3 = p1 as IPointerType;
                if ((type2 != null) && (type3 != null))
                {
                    // Pointer types are equal exactly when their element types are; by-ref types
                    // below follow the same rule.
                    return CacheResult( p0, p1, type2.ElementType.Equals( type3.ElementType ) );
                }

                IReferenceType type4 = p0 as IReferenceType;
                IReferenceType type5 = p1 as IReferenceType;
                if ((type4 != null) && (type5 != null))
                {
                    return CacheResult( p0, p1, type4.ElementType.Equals( type5.ElementType ) );
                }

                IOptionalModifier type6 = p0 as IOptionalModifier;
                IOptionalModifier type7 = p1 as IOptionalModifier;
                if ((type6 != null) && (type7 != null))
                {
                    // Modifier pairs need both the modified type and the modifier type to match.
                    // This result is returned directly, without going through CacheResult.
                    return (type6.ElementType.Equals( type7.ElementType ) && type6.Modifier.Equals( type7.Modifier ));
                }

                IRequiredModifier type8 = p0 as IRequiredModifier;
                IRequiredModifier type9 = p1 as IRequiredModifier;
                if ((type8 != null) && (type9 != null))
                {
                    return (type8.ElementType.Equals( type9.ElementType ) && type8.Modifier.Equals( type9.Modifier ));
                }

                IFunctionPointer type10 = p0 as IFunctionPointer;
                IFunctionPointer type11 = p1 as IFunctionPointer;
                if ((type10 != null) && (type11 != null))
                {
                    // Function pointers compare by signature alone, using the same rules as method
                    // signatures; the result is not cached.
                    return AreSignaturesEqual( type10, type11 );
                }

                IGenericParameter type12 = p0 as IGenericParameter;
                IGenericParameter type13 = p1 as IGenericParameter;
                if ((type12 != null) && (type13 != null))
                {
                    // Generic parameters must agree on position, then name, then owner.
                    if (type12.Position != type13.Position)
                        return false;

                    if (type12.Name != type13.Name)
                        return false;

                    // The parameters must belong to equal owners.
                    if (!type12.Owner.Equals( type13.Owner ))
                        return false;

                    return CacheResult( p0, p1, true );
                }

                IGenericArgument type14 = p0 as IGenericArgument;
                IGenericArgument type15 = p1 as IGenericArgument;
                if ((type14 != null) && (type15 != null))
                {
                    // With equal positions, the pair is cached as equivalent when either owner is
                    // not a method reference, either owner is an instantiated generic method, or
                    // either owner is not a type reference. Any other equal-position case falls
                    // through to false.
                    if (type14.Position == type15.Position)
                    {
                        IMethodReference owner0 = type14.Owner as IMethodReference;
                        IMethodReference owner1 = type15.Owner as IMethodReference;
                        bool notPlainMethodOwners = (owner0 == null) || (owner0.GenericMethod != null) || (owner1 == null) || (owner1.GenericMethod != null);
                        ITypeReference reference2 = type14.Owner as ITypeReference;
                        ITypeReference reference3 = type15.Owner as ITypeReference;
                        if (notPlainMethodOwners || (reference2 == null) || (reference3 == null))
                        {
                            return CacheResult( p0, p1, true );
                        }
                    }
                    else
                    {
                        // With different positions, both arguments are resolved to types and those
                        // are compared recursively. If either fails to resolve, the result is
                        // false.
                        IType type16 = type14.Resolve();
                        IType type17 = type15.Resolve();
                        if ((type16 != null) && (type17 != null))
                        {
                            return CacheResult( p0, p1, AreTypesEquivalent( type16, type17 ) );
                        }
                    }

                    return false;
                }

                // Only the left side is a generic argument here, since the both-sides case has
                // already returned. An argument owned by a method that is not a generic instance
                // is rejected at once. Otherwise its resolved type is compared with the right
                // side, and a failed resolve ends in false.
                if (type14 != null)
                {
                    IMethodReference reference4 = type14.Owner as IMethodReference;
                    if ((reference4 != null) && (reference4.GenericMethod == null))
                        return false;

                    IType type18 = type14.Resolve();
                    if (type18 != null)
                    {
                        return CacheResult( p0, p1, AreTypesEquivalent( type18, p1 ) );
                    }
                }

                // Mirror of the previous case, for a generic argument on the right side only.
                if (type15 != null)
                {
                    IMethodReference reference5 = type15.Owner as IMethodReference;
                    if ((reference5 != null) && (reference5.GenericMethod == null))
                        return false;

                    IType type19 = type15.Resolve();
                    if (type19 != null)
                    {
                        return CacheResult( p0, p1, AreTypesEquivalent( p0, type19 ) );
                    }
                }

                // No shared kind and no resolvable generic argument: the types are not equivalent.
                return false;
            }
            finally
            {
                // This runs on every exit, including exceptions, so the depth stays balanced and
                // the set is released once the outermost call finishes.
                recursionDepth--;
                if (recursionDepth == 0)
                {
                    visitedPairs = null;
                }
            }
        }

        /// <summary>
        /// Identical references are equal at once. Otherwise, generic instances compare by
        /// definition and arguments, and plain references compare by name, namespace, arity and
        /// owning assembly. A generic instance never equals a non-generic reference.
        /// </summary>
        internal static bool AreTypeReferencesEqual( ITypeReference p0, ITypeReference p1 )
        {
            if (p0 == p1)
                return true;

            IType genericType0 = p0.GenericType;
            IType genericType1 = p1.GenericType;
            if ((genericType0 != null) && (genericType1 != null))
            {
                if (!genericType0.Equals( genericType1 ))
                {
                    return false;
                }

                if (p0.GenericArguments.Count != p1.GenericArguments.Count)
                {
                    return false;
                }

                for (int i = 0; i < p0.GenericArguments.Count; i++)
                {
                    IType argument0 = p0.GenericArguments[i];
                    IType argument1 = p1.GenericArguments[i];
                    // A null argument on either side makes the instances unequal, even when both
                    // are null.
                    if ((argument0 == null) || (argument1 == null) || !argument0.Equals( argument1 ))
                    {
                        return false;
                    }
                }

                return true;
            }
            else if ((genericType0 == null) && (genericType1 == null))
            {
                if (p0.Name != p1.Name)
                    return false;

                if (p0.Namespace != p1.Namespace)
                    return false;

                if (p0.GenericArguments.Count != p1.GenericArguments.Count)
                    return false;

                // An owner that is a module reference is resolved to its module and then to that
                // module's assembly, so module-owned and assembly-owned types are both reduced to
                // an assembly before comparison.
                IAssemblyReference assembly0 = p0.Owner as IAssemblyReference;
                if (assembly0 == null)
                {
                    IModuleReference moduleReference0 = p0.Owner as IModuleReference;
                    if (moduleReference0 != null)
                    {
                        assembly0 = moduleReference0.Resolve().Assembly;
                    }
                }

                IAssemblyReference assembly1 = p1.Owner as IAssemblyReference;
                if (assembly1 == null)
                {
                    IModuleReference moduleReference1 = p1.Owner as IModuleReference;
                    if (moduleReference1 != null)
                    {
                        assembly1 = moduleReference1.Resolve().Assembly;
                    }
                }

                // When both owners reduce to assemblies, the assemblies decide. Otherwise, for
                // example with nested types whose owner is a type reference, the owners themselves
                // are compared with Equals.
                if ((assembly0 != null) && (assembly1 != null))
                {
                    if (p0.GenericArguments.Count != p1.GenericArguments.Count)
                    {
                        return false;
                    }

                    return assembly0.Equals( assembly1 );
                }
                else
                {
                    if (!p0.Owner.Equals( p1.Owner ))
                        return false;

                    return true;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Orders by full name first, so N.A sorts before N.B whatever their owners are. Ties are
        /// broken by owner, short name and generic arity.
        /// </summary>
        internal static int CompareTypeReferences( ITypeReference p0, ITypeReference p1 )
        {
            string name0 = GetFullTypeName( p0 );
            string name1 = GetFullTypeName( p1 );
            // string.CompareTo uses the current culture's rules, so the order can differ between
            // cultures.
            int namedif = name0.CompareTo( name1 );
            if (namedif != 0)
            {
                return namedif;
            }

            ITypeReference otypeRef0 = p0.Owner as ITypeReference;
            ITypeReference otypeRef1 = p1.Owner as ITypeReference;
            // Nested types: both owners are types, so the owners are compared, then the short
            // name, then the arity.
            if ((otypeRef0 != null) && (otypeRef1 != null))
            {
                int ownerdif = otypeRef0.CompareTo( otypeRef1 );
                if (ownerdif != 0)
                {
                    return ownerdif;
                }

                int namedif2 = p0.Name.CompareTo( p1.Name );
                if (namedif2 != 0)
                {
                    return namedif2;
                }

                int genericargscount = p0.GenericArguments.Count;
                int gendif = genericargscount.CompareTo( p1.GenericArguments.Count );
                if (gendif != 0)
                {
                    return gendif;
                }

                return 0;
            }

            IAssemblyReference assemblyRef0 = p0.Owner as IAssemblyReference;
            if (assemblyRef0 == null)
            {
                IModuleReference moduleRef = p0.Owner as IModuleReference;
                if (moduleRef != null)
                {
                    assemblyRef0 = moduleRef.Resolve().Assembly;
                }
            }

            IAssemblyReference assemblyRef1 = p1.Owner as IAssemblyReference;
            if (assemblyRef1 == null)
            {
                IModuleReference moduleRef = p1.Owner as IModuleReference;
                if (moduleRef != null)
                {
                    assemblyRef1 = moduleRef.Resolve().Assembly;
                }
            }

            // Neither owner is a type, and neither reduces to an assembly, so there is nothing to
            // order by and NotSupportedException is thrown.
            if ((assemblyRef0 == null) && (assemblyRef1 == null))
                throw new NotSupportedException();

            // If only one side has an assembly, this step is skipped and the comparison goes
            // straight to name and arity.
            if ((assemblyRef0 != null) && (assemblyRef1 != null))
            {
                int assemblydif = assemblyRef0.CompareTo( assemblyRef1 );
                if (assemblydif != 0)
                {
                    return assemblydif;
                }
            }

            int namedif3 = p0.Name.CompareTo( p1.Name );
            if (namedif3 != 0)
            {
                return namedif3;
            }

            int gendif3 = p0.GenericArguments.Count.CompareTo( p1.GenericArguments.Count );
            if (gendif3 != 0)
            {
                return gendif3;
            }

            return 0;
        }

        /// <summary>
        /// Searches in this order: the nested types of a type owner (by name only), the modules of
        /// an assembly owner (by name, namespace and arity), and the types of a module owner (by
        /// name and namespace). Last come type-forwarding attributes on the assembly owner. Returns
        /// null when nothing matches.
        /// </summary>
        internal static ITypeDeclaration ResolveTypeDeclaration( ITypeReference p0 )
        {
            string name = p0.Name;
            string nameSpace = p0.Namespace;
            int count = p0.GenericArguments.Count;

            ITypeReference ownerTypeRef = p0.Owner as ITypeReference;
            if (ownerTypeRef != null)
            {
                ITypeDeclaration type = ownerTypeRef.Resolve();
                if (type != null)
                {
                    ITypeDeclarationCollection nestedTypes = type.NestedTypes;
                    // Only the name is checked. If no nested type matches, the later cases do not
                    // apply to a type owner, so the result is null.
                    for (int j = 0; j < nestedTypes.Count; j++)
                    {
                        ITypeDeclaration typeDeclaration = nestedTypes[j];
                        if (name == typeDeclaration.Name)
                        {
                            return typeDeclaration;
                        }
                    }
                }
            }

            IAssembly assembly = null;

            IAssemblyReference assemblyRef = p0.Owner as IAssemblyReference;
            if (assemblyRef != null)
            {
                // assembly is set only here, so the forwarding search below runs only for assembly
                // owners.
                assembly = assemblyRef.Resolve();
                if (assembly != null)
                {
                    for (int j = 0; j < assembly.Modules.Count; j++)
                    {
                        IModule module = assembly.Modules[j];

                        ITypeDeclarationCollection types = module.Types;
                        for (int k = 0; k < types.Count; k++)
                        {
                            ITypeDeclaration typeDeclaration = types[k];
                            // The first type in module order with matching name, namespace and
                            // generic argument count is returned.
                            if ((name == typeDeclaration.Name) && (nameSpace == typeDeclaration.Namespace) && (count == typeDeclaration.GenericArguments.Count))
                            {
                                return typeDeclaration;
                            }
                        }
                    }
                }
            }

            IModuleReference moduleRef = p0.Owner as IModuleReference;
            if (moduleRef != null)
            {
                IModule module = moduleRef.Resolve();
                if (module != null)
                {
                    ITypeDeclarationCollection types = module.Types;
                    for (int j = 0; j < types.Count; j++)
                    {
                        ITypeDeclaration typeDeclaration = types[j];
                        // Unlike the assembly search, generic arity is not checked here.
                        if ((name == typeDeclaration.Name) && (nameSpace == typeDeclaration.Namespace))
                        {
                            return typeDeclaration;
                        }
                    }
                }
            }

            if (assembly != null)
            {
                // Looks for a System.Runtime.CompilerServices.TypeForwardedToAttribute with one
                // typeof argument naming a non-generic type with the same name and namespace. That
                // target reference is then resolved, and its Resolve may itself return null.
                foreach (ICustomAttribute attribute in assembly.Attributes)
                {
                    ITypeReference constructorDeclarationType = attribute.Constructor.DeclaringType as ITypeReference;
                    if ((constructorDeclarationType == null) || (constructorDeclarationType.Name != "TypeForwardedToAttribute") || (constructorDeclarationType.Namespace != "System.Runtime.CompilerServices") || (constructorDeclarationType.GenericArguments.Count != 0))
                        continue;

                    if (attribute.Arguments.Count != 1)
                        continue;

                    ITypeOfExpression typeOfExpression = attribute.Arguments[0] as ITypeOfExpression;
                    if (typeOfExpression == null)
                        continue;

                    ITypeReference resolvedTypeRef = typeOfExpression.Type as ITypeReference;
                    if ((resolvedTypeRef == null) || (resolvedTypeRef.Name != p0.Name) || (resolvedTypeRef.Namespace != p0.Namespace) || (resolvedTypeRef.GenericArguments.Count != 0))
                        continue;

                    return resolvedTypeRef.Resolve();
                }
            }

            return null;
        }

        /// <summary>
        /// Nested types are joined to their declaring type with '+', and a non-empty namespace is
        /// prefixed with '.'. For Inner nested in Outer in namespace N, the recursion yields
        /// N.Outer, then N.Outer+Inner; the nested type's own namespace is not used.
        /// </summary>
        internal static string GetFullTypeName( ITypeReference p0 )
        {
            ITypeReference declaringTypeRef = p0.Owner as ITypeReference;
            if (declaringTypeRef != null)
            {
                return (GetFullTypeName( declaringTypeRef ) + "+" + p0.Name);
            }

            string ns = p0.Namespace;
            if (ns.Length == 0)
            {
                return p0.Name;
            }

            return (ns + "." + p0.Name);
        }
        #endregion

        #region FieldComparer

        /// <summary>
        /// The same object is always equal. Otherwise name, field type and declaring type must all
        /// match.
        /// </summary>
        internal static bool AreFieldReferencesEqual( IFieldReference p0, IFieldReference p1 )
        {
            if (p0 != p1)
            {
                if (p0.Name != p1.Name)
                {
                    return false;
                }
                
                if (!p0.FieldType.Equals( p1.FieldType ))
                {
                    return false;
                }

                if (!p0.DeclaringType.Equals( p1.DeclaringType ))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Orders by declaring type, then name, then field type, returning the first non-zero
        /// difference.
        /// </summary>
        internal static int CompareFieldReferences( IFieldReference p0, IFieldReference p1 )
        {
            int ownerdif = p0.DeclaringType.CompareTo( p1.DeclaringType );
            if (ownerdif != 0)
            {
                return ownerdif;
            }

            int namedif = p0.Name.CompareTo( p1.Name );
            if (namedif != 0)
            {
                return namedif;
            }

            int typedif = p0.FieldType.CompareTo( p1.FieldType );
            if (typedif != 0)
            {
                return typedif;
            }

            return 0;
        }
        #endregion

        #region MethodMemberComparer

        /// <summary>
        /// Equal when both are the same object, or when AreMethodNamesEqual accepts the pair and
        /// the declaring types match.
        /// </summary>
        internal static bool AreMethodReferencesEqual( IMethodReference p0, IMethodReference p1 )
        {
            if (p0 != p1)
            {
                if (!AreMethodNamesEqual( p0, p1 ))
                {
                    return false;
                }

                if (!p0.DeclaringType.Equals( p1.DeclaringType ))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Instances of generic methods match when they share the generic method definition and
        /// have equal arguments position by position. Non-instances match on name, generic arity
        /// and full signature. An instance never matches a non-instance.
        /// </summary>
        internal static bool AreMethodNamesEqual( IMethodReference p0, IMethodReference p1 )
        {
            IMethodReference genericMethodRef0 = p0.GenericMethod;
            IMethodReference genericMethodRef1 = p1.GenericMethod;

            if ((genericMethodRef0 != null) && (genericMethodRef1 != null))
            {
                if (p0.GenericArguments.Count != p1.GenericArguments.Count)
                {
                    return false;
                }

                if (!genericMethodRef0.Equals( genericMethodRef1 ))
                {
                    return false;
                }

                for (int i = 0; i < p0.GenericArguments.Count; i++)
                {
                    IType argument0 = p0.GenericArguments[i];
                    IType argument1 = p1.GenericArguments[i];
                    if ((argument0 == null) || (argument1 == null) || !argument0.Equals( argument1 ))
                    {
                        return false;
                    }
                }

                return true;
            }
            else if ((genericMethodRef0 == null) && (genericMethodRef1 == null))
            {
                if (!p0.Name.Equals( p1.Name ))
                    return false;

                if (p0.GenericArguments.Count != p1.GenericArguments.Count)
                    return false;

                bool equalSignature = AreSignaturesEqual( p0, p1 );
                if (!equalSignature)
                {
                    return false;
                }

                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Checks calling convention, the this-pointer flags, parameter types and return type,
        /// stopping at the first mismatch.
        /// </summary>
        private static bool AreSignaturesEqual( IMethodSignature p0, IMethodSignature p1 )
        {
            if (p0.CallingConvention != p1.CallingConvention)
            {
                return false;
            }

            if ((p0.HasThis != p1.HasThis) || (p0.ExplicitThis != p1.ExplicitThis))
            {
                return false;
            }

            IParameterDeclarationCollection parameters = p0.Parameters;
            IParameterDeclarationCollection otherparameters = p1.Parameters;
            if (parameters.Count != otherparameters.Count)
            {
                // Different parameter counts are accepted only when both signatures are vararg.
                // Then only the shared leading parameters are compared, stopping early at the
                // first parameter of p0 with no type. For example, 2 and 3 vararg parameters
                // compare positions 0 and 1 only.
                if ((p0.CallingConvention != MethodCallingConvention.VariableArguments) || (p1.CallingConvention != MethodCallingConvention.VariableArguments))
                {
                    return false;
                }

                for (int i = 0; i < parameters.Count && i < otherparameters.Count; i++)
                {
                    IParameterDeclaration parameter = parameters[i];
                    if (parameter.ParameterType == null)
                        break;

                    if (!parameter.ParameterType.Equals( otherparameters[i].ParameterType ))
                    {
                        return false;
                    }
                }
            }
            else
            {
                for (int i = 0; i < parameters.Count; i++)
                {
                    IType t0 = parameters[i].ParameterType;
                    IType t1 = otherparameters[i].ParameterType;
                    // With equal counts, a null parameter type matches only another null.
                    if (t0 == null)
                    {
                        if (t1 != null)
                            return false;
                    }
                    else if (!t0.Equals( t1 ))
                    {
                        return false;
                    }
                }
            }

            // Return types are compared last, after all parameters have passed.
            if (!p0.ReturnType.Type.Equals( p1.ReturnType.Type ))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Orders by declaring type, name, parameter count, each parameter type in turn, return
        /// type, and finally generic arity.
        /// </summary>
        internal static int CompareMethodReferences( IMethodReference p0, IMethodReference p1 )
        {
            int ownerdif = p0.DeclaringType.CompareTo( p1.DeclaringType );
            if (ownerdif != 0)
            {
                return ownerdif;
            }

            int namedif = p0.Name.CompareTo( p1.Name );
            if (namedif != 0)
            {
                return namedif;
            }

            int paramcountdif = p0.Parameters.Count.CompareTo( p1.Parameters.Count );
            if (paramcountdif != 0)
            {
                return paramcountdif;
            }

            for (int i = 0; i < p0.Parameters.Count; i++)
            {
                int paramdif = p0.Parameters[i].ParameterType.CompareTo( p1.Parameters[i].ParameterType );
                if (paramdif != 0)
                {
                    return paramdif;
                }
            }

            int returnTypedif = p0.ReturnType.Type.CompareTo( p1.ReturnType.Type );
            if (returnTypedif != 0)
            {
                return returnTypedif;
            }

            int genericargscount = p0.GenericArguments.Count.CompareTo( p1.GenericArguments.Count );
            if (genericargscount != 0)
            {
                return genericargscount;
            }

            return 0;
        }

        /// <summary>
        /// Produces text such as DeclaringType.Name&lt;A,B&gt;(P1, P2, ...) : Ret from each
        /// element's ToString. A null generic argument prints as '?', and the trailing '...'
        /// appears only for vararg methods.
        /// </summary>
        internal static string GetMethodSignatureText( IMethodReference p0 )
        {
            using (System.IO.StringWriter writer = new System.IO.StringWriter( System.Globalization.CultureInfo.InvariantCulture ))
            {
                writer.Write( p0.Name );

                ITypeCollection genericArguments = p0.GenericArguments;
                if (genericArguments.Count > 0)
                {
                    writer.Write( "<" );
                    for (int i = 0; i < genericArguments.Count; i++)
                    {
                        if (i != 0)
                        {
                            writer.Write( "," );
                        }

                        if (genericArguments[i] != null)
                        {
                            writer.Write( genericArguments[i].ToString() );
                        }
                        else
                        {
                            writer.Write( "?" );
                        }
                    }
                    writer.Write( ">" );
                }

                writer.Write( "(" );
                IParameterDeclarationCollection parameters = p0.Parameters;
                for (int i = 0; i < parameters.Count; i++)
                {
                    if (i != 0)
                    {
                        writer.Write( ", " );
                    }

                    writer.Write( parameters[i].ParameterType.ToString() );
                }

                if (p0.CallingConvention == MethodCallingConvention.VariableArguments)
                {
                    // The comma before '...' is written only when there are fixed parameters, so a
                    // vararg method with none prints '(...)'.
                    if (p0.Parameters.Count > 0)
                    {
                        writer.Write( ", " );
                    }

                    writer.Write( "..." );
                }

                writer.Write( ")" );
                writer.Write( " : " );
                // TextWriter.Write(object) writes the return type's ToString text.
                writer.Write( p0.ReturnType.Type );

                // The declaring type is prepended once the writer is filled, giving
                // DeclaringType.Signature.
                return p0.DeclaringType.ToString() + "." + writer.ToString();
            }
        }
        #endregion

        #region EventMemberComparer

        /// <summary>
        /// Name, event type and declaring type must all match. There is no same-object shortcut, so
        /// every check runs even for identical references.
        /// </summary>
        internal static bool AreEventReferencesEqual( IEventReference p0, IEventReference p1 )
        {
            if (!p0.Name.Equals( p1.Name ))
                return false;

            if (!p0.EventType.Equals( p1.EventType ))
                return false;

            if (!p0.DeclaringType.Equals( p1.DeclaringType ))
                return false;

            return true;
        }

        /// <summary>
        /// Orders by declaring type, then name, then event type.
        /// </summary>
        internal static int CompareEventReferences( IEventReference p0, IEventReference p1 )
        {
            int ownerdif = p0.DeclaringType.CompareTo( p1.DeclaringType );
            if (ownerdif != 0)
            {
                return ownerdif;
            }

            int namedif = p0.Name.CompareTo( p1.Name );
            if (namedif != 0)
            {
                return namedif;
            }

            int typedif = p0.EventType.CompareTo( p1.EventType );
            if (typedif != 0)
            {
                return typedif;
            }

            return 0;
        }
        #endregion

        #region PropertyMemberComparer

        /// <summary>
        /// Name, property type, parameter count, each parameter type in order, and declaring type
        /// must all match.
        /// </summary>
        internal static bool ArePropertyReferencesEqual( IPropertyReference p0, IPropertyReference p1 )
        {
            if (!p0.Name.Equals( p1.Name ))
                return false;

            if (!p0.PropertyType.Equals( p1.PropertyType ))
                return false;

            IParameterDeclarationCollection parameters = p0.Parameters;
            IParameterDeclarationCollection otherparameters = p1.Parameters;
            if (parameters.Count != otherparameters.Count)
            {
                return false;
            }

            for (int i = 0; i < parameters.Count; i++)
            {
                if (!parameters[i].ParameterType.Equals( otherparameters[i].ParameterType ))
                {
                    return false;
                }
            }

            if (!p0.DeclaringType.Equals( p1.DeclaringType ))
                return false;

            return true;
        }

        /// <summary>
        /// Orders by declaring type, name and property type; parameters are not consulted here.
        /// </summary>
        internal static int ComparePropertyReferences( IPropertyReference p0, IPropertyReference p1 )
        {
            int ownerdif = p0.DeclaringType.CompareTo( p1.DeclaringType );
            if (ownerdif != 0)
            {
                return ownerdif;
            }

            int namedif = p0.Name.CompareTo( p1.Name );
            if (namedif != 0)
            {
                return namedif;
            }

            int typedif = p0.PropertyType.CompareTo( p1.PropertyType );
            if (typedif != 0)
            {
                return typedif;
            }

            return 0;
        }
        #endregion

        #region AssemblyReferenceComparer

        /// <summary>
        /// Needs a non-null equal name, equal version and equal culture. The public key tokens must
        /// then be both null, or both non-null with the same length and equal bytes. A null token
        /// never equals a non-null one, even an empty array.
        /// </summary>
        internal static bool AreAssemblyReferencesEqual( IAssemblyReference p0, IAssemblyReference p1 )
        {
            if ((p0.Name != null) && (p0.Name == p1.Name) && (p0.Version == p1.Version) && (p0.Culture == p1.Culture))
            {
                byte[] publicKeyToken = p0.PublicKeyToken;
                byte[] otherPublicKeyToken = p1.PublicKeyToken;
                if ((publicKeyToken == null) && (otherPublicKeyToken == null))
                {
                    return true;
                }

                if ((publicKeyToken != null) && (otherPublicKeyToken != null) && (publicKeyToken.Length == otherPublicKeyToken.Length))
                {
                    for (int i = 0; i < publicKeyToken.Length; i++)
                    {
                        if (publicKeyToken[i] != otherPublicKeyToken[i])
                        {
                            return false;
                        }
                    }
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Orders by name, version, culture and then public key token.
        /// </summary>
        internal static int CompareAssemblyReferences( IAssemblyReference p0, IAssemblyReference p1 )
        {
            int namedif = p0.Name.CompareTo( p1.Name );
            if (namedif != 0)
            {
                return namedif;
            }

            int versiondif = p0.Version.CompareTo( p1.Version );
            if (versiondif != 0)
            {
                return versiondif;
            }

            // Mapping null or empty cultures to "neutral" makes them compare as the same culture.
            string culture0 = (p0.Culture == null || p0.Culture.Length == 0) ? "neutral" : p0.Culture;
            string culture1 = (p1.Culture == null || p1.Culture.Length == 0) ? "neutral" : p1.Culture;
            int culturedif = culture0.CompareTo( culture1 );
            if (culturedif != 0)
            {
                return culturedif;
            }

            byte[] publicKeyToken0 = p0.PublicKeyToken;
            byte[] publicKeyToken1 = p1.PublicKeyToken;

            bool publicKeyToken0Empty = publicKeyToken0 == null || publicKeyToken0.Length == 0;
            bool publicKeyToken1Empty = publicKeyToken1 == null || publicKeyToken1.Length == 0;

            if (publicKeyToken0Empty && publicKeyToken1Empty)
            {
                return 0;
            }

            // A missing token, null or empty, sorts before any present token.
            if (publicKeyToken0Empty)
            {
                return -1;
            }
            else if (publicKeyToken1Empty)
            {
                return 1;
            }

            // Tokens of the same length compare byte by byte as unsigned values. With 0x01 against
            // 0x02 at the first differing byte, the result is -1.
            if (publicKeyToken0.Length == publicKeyToken1.Length)
            {
                for (int i = 0; i < publicKeyToken0.Length; i++)
                {
                    byte b0 = publicKeyToken0[i];
                    byte b1 = publicKeyToken1[i];

                    if (b0 != b1)
                        return ((b0 < b1) ? -1 : 1);
                }
            }
            else
            {
                // Tokens of different lengths compare by their hex text instead. {0x0a} ("0a")
                // against {0x0a, 0x00} ("0a00") gives a negative result, because the shorter
                // string is a prefix.
                int tokendif = FormatPublicKeyToken( p0.PublicKeyToken ).CompareTo( FormatPublicKeyToken( p1.PublicKeyToken ) );
                if (tokendif != 0)
                    return tokendif;
            }

            return 0;
        }

        /// <summary>
        /// Builds the form Name, Version=..., Culture=..., PublicKeyToken=..., adding ",
        /// Retargetable=Yes" only for retargetable references. An empty or null culture prints as
        /// neutral, and a missing token prints as null.
        /// </summary>
        internal static string GetAssemblyReferenceName( IAssemblyReference p0 )
        {
            return p0.Name +
                ", Version=" + p0.Version.ToString() +
                ", Culture=" + (p0.Culture == null || p0.Culture.Length == 0 ? "neutral" : p0.Culture) +
                ", PublicKeyToken=" + FormatPublicKeyToken( p0.PublicKeyToken ) +
                (p0.Retargetable ? ", Retargetable=Yes" : string.Empty);
        }

        /// <summary>
        /// Writes two lowercase hex digits per byte in the invariant culture, so {0x01, 0xab}
        /// becomes "01ab". Null or empty input gives the literal "null".
        /// </summary>
        private static string FormatPublicKeyToken( byte[] p0 )
        {
            if (p0 != null && p0.Length > 0)
            {
                string[] tokens = new string[p0.Length];
                for (int i = 0; i < p0.Length; i++)
                {
                    tokens[i] = p0[i].ToString( "x2", System.Globalization.CultureInfo.InvariantCulture );
                }
                return String.Concat( tokens );
            }

            return "null";
        }
        #endregion

        #region ArrayTypeComparer

        /// <summary>
        /// Orders by rank first, then by each dimension's lower and upper bound in turn. Only when
        /// all dimensions tie does the element type decide.
        /// </summary>
        internal static int CompareArrayTypes( IArrayType p0, IArrayType p1 )
        {
            int length = p0.Dimensions.Count;
            if (length < p1.Dimensions.Count)
            {
                return -1;
            }

            if (length > p1.Dimensions.Count)
            {
                return 1;
            }

            for (int i = 0; i < length; i++)
            {
                if (p0.Dimensions[i].LowerBound < p1.Dimensions[i].LowerBound)
                {
                    return -1;
                }

                if (p0.Dimensions[i].LowerBound > p1.Dimensions[i].LowerBound)
                {
                    return 1;
                }

                if (p0.Dimensions[i].UpperBound < p1.Dimensions[i].UpperBound)
                {
                    return -1;
                }

                if (p0.Dimensions[i].UpperBound > p1.Dimensions[i].UpperBound)
                {
                    return 1;
                }
            }

            return p0.ElementType.CompareTo( p1.ElementType );
        }

        /// <summary>
        /// Writes the element type followed by the dimensions, separated by commas, inside one pair
        /// of brackets.
        /// </summary>
        internal static string GetArrayTypeText( IArrayType p0 )
        {
            using (System.IO.StringWriter writer = new System.IO.StringWriter( System.Globalization.CultureInfo.InvariantCulture ))
            {
                writer.Write( p0.ElementType.ToString() );
                writer.Write( "[" );
                IArrayDimensionCollection dimensions = p0.Dimensions;
                for (int i = 0; i < dimensions.Count; i++)
                {
                    if (i != 0)
                    {
                        writer.Write( "," );
                    }
                    // A dimension with bounds 0 and -1, or with both bounds -1, prints nothing, so
                    // a plain two-dimensional array shows as [,]. Other dimensions print as lo..hi
                    // with '.' for a -1 side: bounds 0 and 9 give "0..9", and 1 with -1 gives
                    // "1...".
                    if ((dimensions[i].LowerBound != 0) || (dimensions[i].UpperBound != -1))
                    {
                        if ((dimensions[i].LowerBound != -1) || (dimensions[i].UpperBound != -1))
                        {
                            writer.Write( (dimensions[i].LowerBound != -1) ? dimensions[i].LowerBound.ToString( System.Globalization.CultureInfo.InvariantCulture ) : "." );
                            writer.Write( ".." );
                            writer.Write( (dimensions[i].UpperBound != -1) ? dimensions[i].UpperBound.ToString( System.Globalization.CultureInfo.InvariantCulture ) : "." );
                        }
                    }
                }
                writer.Write( "]" );

                return writer.ToString();
            }
        }
        #endregion

        /// <summary>
        /// Records a true result for the pair and returns the result unchanged; false results are
        /// never stored. When the set already holds more than 500 pairs, it is emptied before
        /// adding, which bounds its size but means earlier pairs are computed again.
        /// </summary>
        private static bool CacheResult( IType p0, IType p1, bool p2 )
        {
            if (p2 && visitedPairs != null)
            {
                if (visitedPairs.Count > 500)
                {
                    visitedPairs.Clear();
                }

                visitedPairs.Add( new KeyValuePair<IType, IType>(p0, p1) );
            }

            return p2;
        }

        /// <summary>
        /// Matches pairs by the reference identity of both members, in order, not by the types' own
        /// Equals.
        /// </summary>
        private class PairComparer : IEqualityComparer<KeyValuePair<IType, IType>>
        {
            public bool Equals( KeyValuePair<IType, IType> p0, KeyValuePair<IType, IType> p1 )
            {
                return (ReferenceEquals( p0.Key, p1.Key ) && ReferenceEquals( p0.Value, p1.Value ));
            }

            public int GetHashCode( KeyValuePair<IType, IType> p0 )
            {
                // Weights the two hashes differently, so (a, b) and (b, a) usually hash apart. The
                // arithmetic wraps on overflow unless the build enables checked arithmetic.
                // Reference-equal members give equal hash codes, which keeps this consistent with
                // Equals.
                return (5 * p0.Key.GetHashCode() + 7 * p0.Value.GetHashCode());
            }
        }
    }
}
