/*
 * Compares, orders, formats and resolves metadata references (types, fields, methods, events,
 * properties, assemblies and arrays) by their structure rather than by object identity. Each
 * equality or ordering routine checks the parts specific to its kind. Nested parts such as element
 * types, declaring types, owners and generic arguments are handed to those objects' own Equals or
 * CompareTo. Type resolution starts from a reference's owner: first the enclosing type's nested
 * types, then the owning assembly's or module's types, then type-forwarding attributes in the
 * owning assembly and then in every assembly the context's assembly manager holds. The only shared
 * state is a per-thread set of assembly names, which stops that last search from re-entering an
 * assembly already being searched on the same thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Reflector.CodeModel;

namespace Reflector.Metadata {
    /// <summary>
    /// All members are static; nothing is kept per instance.
    /// </summary>
    internal sealed class ReferenceComparer
    {
        /// <summary>
        /// Names of assemblies whose forwarded types are being searched on the current thread.
        /// Because the field is [ThreadStatic], each thread sees its own set. A field initializer
        /// would run only for the first thread, so GetResolvingAssemblies creates the set lazily
        /// instead.
        /// </summary>
        [ThreadStatic]
        private static HashSet<string> resolvingAssemblies;

        /// <summary>
        /// Structural equality for any two types. Each kind (type reference, array, pointer,
        /// by-ref, optional or required modifier, function pointer, generic parameter) is matched
        /// only against the same kind, and a pair of different kinds falls through to false.
        /// Generic arguments are the exception: an argument may be resolved to the type it stands
        /// for and compared with whatever the other side is.
        /// </summary>
        internal static bool AreTypesEqual(IType p0, IType p1)
        {
            ITypeReference typeReference2;
            ITypeReference typeReference3;
            // Both sides are named type references, so name, namespace, owner and generic
            // arguments decide in AreTypeReferencesEqual.
            if (((typeReference2 = (p0 as ITypeReference)) != null) && ((typeReference3 = (p1 as ITypeReference)) != null))
            {
                return AreTypeReferencesEqual(typeReference2, typeReference3);
            }
            IArrayType type = p0 as IArrayType;
            IArrayType type2 = p1 as IArrayType;
            // Arrays are equal when the element types are equal and the rank and both bounds of
            // every dimension match in order. For example, two rank-2 arrays whose second
            // dimensions have upper bounds 3 and 4 are unequal.
            if ((type != null) && (type2 != null))
            {
                if (!type.ElementType.Equals(type2.ElementType))
                {
                    return false;
                }
                int count = type.Dimensions.Count;
                if (count != type2.Dimensions.Count)
                {
                    return false;
                }
                for (int i = 0; i < count; i++)
                {
                    if (type.Dimensions[i].LowerBound != type2.Dimensions[i].LowerBound)
                    {
                        return false;
                    }
                    if (type.Dimensions[i].UpperBound != type2.Dimensions[i].UpperBound)
                    {
                        return false;
                    }
                }
                return true;
            }
            IPointerType type3 = p0 as IPointerType;
            IPointerType type4 = p1 as IPointerType;
            if ((type3 != null) && (type4 != null))
            {
                return type3.ElementType.Equals(type4.ElementType);
            }
            IReferenceType type5 = p0 as IReferenceType;
            IReferenceType type6 = p1 as IReferenceType;
            if ((type5 != null) && (type6 != null))
            {
                return type5.ElementType.Equals(type6.ElementType);
            }
            IOptionalModifier modifier = p0 as IOptionalModifier;
            IOptionalModifier modifier2 = p1 as IOptionalModifier;
            // Modifiers must agree on both the modified type and the modifier type. An optional
            // modifier never equals a required one, because each kind is only paired with itself.
            if ((modifier != null) && (modifier2 != null))
            {
                return (modifier.ElementType.Equals(modifier2.ElementType) && modifier.Modifier.Equals(modifier2.Modifier));
            }
            IRequiredModifier modifier3 = p0 as IRequiredModifier;
            IRequiredModifier modifier4 = p1 as IRequiredModifier;
            if ((modifier3 != null) && (modifier4 != null))
            {
                return (modifier3.ElementType.Equals(modifier4.ElementType) && modifier3.Modifier.Equals(modifier4.Modifier));
            }
            IFunctionPointer pointer = p0 as IFunctionPointer;
            IFunctionPointer pointer2 = p1 as IFunctionPointer;
            // Function pointers compare by signature alone, under the same rules as method
            // signatures.
            if ((pointer != null) && (pointer2 != null))
            {
                return AreSignaturesEqual(pointer, pointer2);
            }
            IGenericParameter parameter = p0 as IGenericParameter;
            IGenericParameter parameter2 = p1 as IGenericParameter;
            // Generic parameters must match on position, name and owner; the same position under
            // different names is unequal.
            if ((parameter != null) && (parameter2 != null))
            {
                if (parameter.Position != parameter2.Position)
                {
                    return false;
                }
                if (parameter.Name != parameter2.Name)
                {
                    return false;
                }
                return parameter.Owner.Equals(parameter2.Owner);
            }
            IGenericArgument argument = p0 as IGenericArgument;
            IGenericArgument argument2 = p1 as IGenericArgument;
            if ((argument != null) && (argument2 != null))
            {
                // With equal positions the pair counts as equal in nearly every case. The flags
                // below yield false only when both owners are method references with no
                // GenericMethod and both owners are also type references.
                if (argument.Position == argument2.Position)
                {
                    IMethodReference owner = argument.Owner as IMethodReference;
                    IMethodReference reference4 = argument2.Owner as IMethodReference;
                    // flag is false only when both owners are method references that are not
                    // generic method instances.
                    bool flag = (((owner == null) || (owner.GenericMethod != null)) || reference4 == null) || (reference4.GenericMethod != null);
                    ITypeReference reference5 = argument.Owner as ITypeReference;
                    ITypeReference reference6 = argument2.Owner as ITypeReference;
                    // flag2 is false only when both owners are type references.
                    bool flag2 = (reference5 == null) || (reference6 == null);
                    if (flag || flag2)
                    {
                        return true;
                    }
                }
                else
                {
                    // Different positions: each argument is resolved to the type it stands for,
                    // and the resolved types are compared recursively. If either resolves to null,
                    // the pair is unequal.
                    IType type7 = argument.Resolve();
                    IType type8 = argument2.Resolve();
                    if ((type7 != null) && (type8 != null))
                    {
                        return AreTypesEqual(type7, type8);
                    }
                }
                return false;
            }
            // Only p0 is a generic argument. If it is owned by a method reference that is not an
            // instance, it is never resolved and counts as unequal. Otherwise its resolved type is
            // compared with p1. An argument that does not resolve falls through to false, since
            // argument2 is null on this path.
            if (argument != null)
            {
                IMethodReference reference7 = argument.Owner as IMethodReference;
                if ((reference7 != null) && (reference7.GenericMethod == null))
                {
                    return false;
                }
                IType type9 = argument.Resolve();
                if (type9 != null)
                {
                    return AreTypesEqual(type9, p1);
                }
            }
            // Mirror of the case above, with only p1 as a generic argument.
            if (argument2 != null)
            {
                IMethodReference reference8 = argument2.Owner as IMethodReference;
                if ((reference8 != null) && (reference8.GenericMethod == null))
                {
                    return false;
                }
                IType type10 = argument2.Resolve();
                if (type10 != null)
                {
                    return AreTypesEqual(p0, type10);
                }
            }
            return false;
        }

        /// <summary>
        /// The same instance returns true at once. Two generic instances (GenericType set) compare
        /// by definition and then by arguments position by position; a null argument on either side
        /// makes them unequal. Two non-instances compare by name, namespace and arity, then by
        /// owning assembly. A mixed pair is unequal.
        /// </summary>
        internal static bool AreTypeReferencesEqual(ITypeReference p0, ITypeReference p1)
        {
            if (p0 != p1)
            {
                IType genericType = p0.GenericType;
                IType type2 = p1.GenericType;
                if ((genericType != null) && (type2 != null))
                {
                    if (!genericType.Equals(type2))
                    {
                        return false;
                    }
                    if (p0.GenericArguments.Count != p1.GenericArguments.Count)
                    {
                        return false;
                    }
                    for (int i = 0; i < p0.GenericArguments.Count; i++)
                    {
                        IType type3 = p0.GenericArguments[i];
                        IType type4 = p1.GenericArguments[i];
                        if ((type3 == null) || (type4 == null))
                        {
                            return false;
                        }
                        if (!type3.Equals(type4))
                        {
                            return false;
                        }
                    }
                    return true;
                }
                if ((genericType == null) && (type2 == null))
                {
                    if (p0.Name != p1.Name)
                    {
                        return false;
                    }
                    if (p0.Namespace != p1.Namespace)
                    {
                        return false;
                    }
                    if (p0.GenericArguments.Count != p1.GenericArguments.Count)
                    {
                        return false;
                    }
                    // The owner may be an assembly reference directly, or a module reference whose
                    // resolved module supplies the assembly. This lets types in different modules
                    // of one assembly still be equal.
                    IAssemblyReference owner = p0.Owner as IAssemblyReference;
                    if (owner == null)
                    {
                        IModuleReference reference3 = p0.Owner as IModuleReference;
                        if (reference3 != null)
                        {
                            owner = reference3.Resolve().Assembly;
                        }
                    }
                    IAssemblyReference reference4 = p1.Owner as IAssemblyReference;
                    if (reference4 == null)
                    {
                        IModuleReference reference5 = p1.Owner as IModuleReference;
                        if (reference5 != null)
                        {
                            reference4 = reference5.Resolve().Assembly;
                        }
                    }
                    // When both owning assemblies are known, they alone decide. Otherwise, for
                    // example for nested types whose owner is a type reference, the owners
                    // themselves are compared with Equals.
                    if ((owner != null) && (reference4 != null))
                    {
                        return ((p0.GenericArguments.Count == p1.GenericArguments.Count) && owner.Equals(reference4));
                    }
                    if (!p0.Owner.Equals(p1.Owner))
                    {
                        return false;
                    }
                    return true;
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Orders type references first by full name using string.CompareTo, which is
        /// culture-sensitive under the current culture, so "A.B" sorts before "A.C". Ties on the
        /// full name are broken by the enclosing types when both are nested, otherwise by owning
        /// assembly, then by name and generic arity.
        /// </summary>
        internal static int CompareTypeReferences(ITypeReference p0, ITypeReference p1)
        {
            int num = GetFullTypeName(p0).CompareTo(GetFullTypeName(p1));
            if (num != 0)
            {
                return num;
            }
            // Both are nested: the enclosing types' CompareTo decides before name and arity.
            ITypeReference reference3 = p0.Owner as ITypeReference;
            ITypeReference reference4 = p1.Owner as ITypeReference;
            if ((reference3 != null) && (reference4 != null))
            {
                int num2 = reference3.CompareTo(reference4);
                if (num2 != 0)
                {
                    return num2;
                }
                int num3 = p0.Name.CompareTo(p1.Name);
                if (num3 != 0)
                {
                    return num3;
                }
                int num4 = p0.GenericArguments.Count.CompareTo(p1.GenericArguments.Count);
                if (num4 != 0)
                {
                    return num4;
                }
                return 0;
            }
            // The owning assembly comes straight from an assembly reference, or from resolving a
            // module reference, as in AreTypeReferencesEqual.
            IAssemblyReference reference5 = p0.Owner as IAssemblyReference;
            if (reference5 == null)
            {
                IModuleReference reference7 = p0.Owner as IModuleReference;
                if (reference7 != null)
                {
                    reference5 = reference7.Resolve().Assembly;
                }
            }
            IAssemblyReference reference6 = p1.Owner as IAssemblyReference;
            if (reference6 == null)
            {
                IModuleReference reference8 = p1.Owner as IModuleReference;
                if (reference8 != null)
                {
                    reference6 = reference8.Resolve().Assembly;
                }
            }
            // Neither owner is an assembly reference or a module reference, so there is no
            // assembly to order by and no ordering is defined.
            if ((reference5 == null) && (reference6 == null))
            {
                throw new NotSupportedException();
            }
            // If only one side has an assembly, the assembly step is skipped and name and arity
            // decide.
            if ((reference5 != null) && (reference6 != null))
            {
                int num5 = reference5.CompareTo(reference6);
                if (num5 != 0)
                {
                    return num5;
                }
            }
            int num6 = p0.Name.CompareTo(p1.Name);
            if (num6 != 0)
            {
                return num6;
            }
            int num7 = p0.GenericArguments.Count.CompareTo(p1.GenericArguments.Count);
            if (num7 != 0)
            {
                return num7;
            }
            return 0;
        }

        /// <summary>
        /// Returns the current thread's set, creating it on first use on that thread.
        /// </summary>
        private static HashSet<string> GetResolvingAssemblies()
        {
            if (resolvingAssemblies == null)
            {
                resolvingAssemblies = new HashSet<string>();
            }
            return resolvingAssemblies;
        }

        /// <summary>
        /// Resolves a reference to its declaration by trying, in order: the enclosing type's nested
        /// types, the owning assembly's modules, the owning module, forwarders in the owning
        /// assembly, and forwarders in every assembly known to the context's assembly manager.
        /// Returns null when none of these match.
        /// </summary>
        internal static ITypeDeclaration ResolveTypeReference(ITypeReference p0)
        {
            string name = p0.Name;
            string nameSpace = p0.Namespace;
            int count = p0.GenericArguments.Count;
            ITypeReference owner = p0.Owner as ITypeReference;
            // Nested types match on name alone; namespace and arity are not checked here. If the
            // enclosing type does not resolve or has no match, the later steps still run. They all
            // need an assembly or module owner, however, so a nested reference then ends with
            // null.
            if (owner != null)
            {
                ITypeDeclaration declaration = owner.Resolve();
                if (declaration != null)
                {
                    ITypeDeclarationCollection nestedTypes = declaration.NestedTypes;
                    int num2 = 0;
                    while (num2 < nestedTypes.Count)
                    {
                        ITypeDeclaration declaration2 = nestedTypes[num2];
                        if (name == declaration2.Name)
                        {
                            return declaration2;
                        }
                        num2++;
                    }
                }
            }
            IAssembly assembly = null;
            IAssemblyReference reference2 = p0.Owner as IAssemblyReference;
            if (reference2 != null)
            {
                assembly = reference2.Resolve();
                if (assembly != null)
                {
                    // Every module of the owning assembly is searched, matching name, namespace
                    // and generic arity; the first hit wins.
                    for (int i = 0; i < assembly.Modules.Count; i++)
                    {
                        IModule module = assembly.Modules[i];
                        ITypeDeclarationCollection types = module.Types;
                        for (int j = 0; j < types.Count; j++)
                        {
                            ITypeDeclaration declaration3 = types[j];
                            if (((name == declaration3.Name) && (nameSpace == declaration3.Namespace)) && (count == declaration3.GenericArguments.Count))
                            {
                                return declaration3;
                            }
                        }
                    }
                }
            }
            IModuleReference reference3 = p0.Owner as IModuleReference;
            // A module owner is searched matching name and namespace only; arity is not checked
            // here.
            if (reference3 != null)
            {
                IModule module2 = reference3.Resolve();
                if (module2 != null)
                {
                    ITypeDeclarationCollection collection2 = module2.Types;
                    for (int k = 0; k < collection2.Count; k++)
                    {
                        ITypeDeclaration declaration4 = collection2[k];
                        if ((name == declaration4.Name) && (nameSpace == declaration4.Namespace))
                        {
                            return declaration4;
                        }
                    }
                }
            }
            // The type was not found in the assembly itself, so its TypeForwardedTo attributes are
            // checked. Only the first matching forwarder is followed, and its target is resolved.
            if (assembly != null)
            {
                foreach (ITypeReference reference5 in GetForwardedTypes(p0, assembly))
                {
                    return reference5.Resolve();
                }
            }
            // Last step: the manager is reached through the assembly of the reference's context
            // module. The forwarders of every assembly in that manager are checked, not just those
            // of the named assembly.
            IAssemblyReference assemblyReference = p0.Owner as IAssemblyReference;
            if (assemblyReference != null)
            {
                IModule context = assemblyReference.Context;
                IAssembly contextAssembly = (context == null) ? null : context.Assembly;
                IAssemblyManager assemblyManager = (contextAssembly == null) ? null : contextAssembly.AssemblyManager;
                if (assemblyManager != null)
                {
                    foreach (Assembly2 assembly2 in assemblyManager.Assemblies)
                    {
                        string item = assembly2.Name;
                        // Assemblies already being searched on this thread are skipped, so a
                        // forwarder chain that leads back into the same assembly cannot recurse
                        // without end.
                        if (!GetResolvingAssemblies().Contains(item))
                        {
                            try
                            {
                                // The name is added before the forwarded target is resolved,
                                // because that resolution may call back into this method. The
                                // finally block removes the name even when the method returns from
                                // inside the loop or an exception escapes.
                                GetResolvingAssemblies().Add(item);
                                foreach (ITypeReference reference7 in GetForwardedTypes(p0, assembly2))
                                {
                                    return reference7.Resolve();
                                }
                            }
                            finally
                            {
                                GetResolvingAssemblies().Remove(item);
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Lazily yields each type named by a TypeForwardedToAttribute on the assembly whose name,
        /// namespace and arity match p0. The attribute is recognized by its constructor's declaring
        /// type, which must have no generic arguments, and by a single argument that is a typeof
        /// expression. Attributes of any other shape are ignored.
        /// </summary>
        private static IEnumerable GetForwardedTypes(ITypeReference p0, IAssembly p1)
        {
            foreach (ICustomAttribute attribute in p1.Attributes)
            {
                ITypeReference attributeType = attribute.Constructor.DeclaringType as ITypeReference;
                if ((attributeType != null) && (attributeType.Name == "TypeForwardedToAttribute") && (attributeType.Namespace == "System.Runtime.CompilerServices") && (attributeType.GenericArguments.Count == 0) && (attribute.Arguments.Count == 1))
                {
                    ITypeOfExpression typeOfExpression = attribute.Arguments[0] as ITypeOfExpression;
                    if (typeOfExpression != null)
                    {
                        ITypeReference forwardedType = typeOfExpression.Type as ITypeReference;
                        if ((forwardedType != null) && (forwardedType.Name == p0.Name) && (forwardedType.Namespace == p0.Namespace) && (forwardedType.GenericArguments.Count == p0.GenericArguments.Count))
                        {
                            yield return forwardedType;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Joins enclosing and nested types with '+' and puts '.' after a non-empty namespace. For
        /// example, Inner in Outer in namespace N gives "N.Outer+Inner", while a top-level type
        /// with an empty namespace gives just its name. Because the recursion reads Namespace only
        /// at the outermost type, the namespace comes from there.
        /// </summary>
        internal static string GetFullTypeName(ITypeReference p0)
        {
            ITypeReference owner = p0.Owner as ITypeReference;
            if (owner != null)
            {
                return (GetFullTypeName(owner) + "+" + p0.Name);
            }
            string nameSpace = p0.Namespace;
            if (nameSpace.Length == 0)
            {
                return p0.Name;
            }
            return (nameSpace + "." + p0.Name);
        }

        /// <summary>
        /// The same instance is equal; otherwise name, field type and declaring type must all be
        /// equal.
        /// </summary>
        internal static bool AreFieldReferencesEqual(IFieldReference p0, IFieldReference p1)
        {
            if (p0 != p1)
            {
                if (p0.Name != p1.Name)
                {
                    return false;
                }
                if (!p0.FieldType.Equals(p1.FieldType))
                {
                    return false;
                }
                if (!p0.DeclaringType.Equals(p1.DeclaringType))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Orders by declaring type, then name, then field type.
        /// </summary>
        internal static int CompareFieldReferences(IFieldReference p0, IFieldReference p1)
        {
            int num = p0.DeclaringType.CompareTo(p1.DeclaringType);
            if (num != 0)
            {
                return num;
            }
            int num2 = p0.Name.CompareTo(p1.Name);
            if (num2 != 0)
            {
                return num2;
            }
            int num3 = p0.FieldType.CompareTo(p1.FieldType);
            if (num3 != 0)
            {
                return num3;
            }
            return 0;
        }

        /// <summary>
        /// The same instance is equal; otherwise the declaring types must match before names and
        /// signatures are checked.
        /// </summary>
        internal static bool AreMethodReferencesEqual(IMethodReference p0, IMethodReference p1)
        {
            if (p0 != p1)
            {
                if (!p0.DeclaringType.Equals(p1.DeclaringType))
                {
                    return false;
                }
                if (!AreMethodNamesAndSignaturesEqual(p0, p1))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Two generic method instances compare by their generic method definitions and their
        /// arguments position by position. Two non-instances compare by
        /// name, arity and signature. A mixed pair is never equal.
        /// </summary>
        internal static bool AreMethodNamesAndSignaturesEqual(IMethodReference p0, IMethodReference p1)
        {
            IMethodReference genericMethod = p0.GenericMethod;
            IMethodReference reference2 = p1.GenericMethod;
            if ((genericMethod != null) && (reference2 != null))
            {
                if (p0.GenericArguments.Count != p1.GenericArguments.Count)
                {
                    return false;
                }
                for (int i = 0; i < p0.GenericArguments.Count; i++)
                {
                    IType argument = p0.GenericArguments[i];
                    IType argument2 = p1.GenericArguments[i];
                    // A null generic argument matches only a null argument.
                    if (argument == null)
                    {
                        if (argument2 != null)
                        {
                            return false;
                        }
                        continue;
                    }
                    if (!argument.Equals(argument2))
                    {
                        return false;
                    }
                }
                // The method definitions are compared only after all arguments match.
                return genericMethod.Equals(reference2);
            }
            if ((genericMethod == null) && (reference2 == null))
            {
                if (!p0.Name.Equals(p1.Name))
                {
                    return false;
                }
                if (p0.GenericArguments.Count != p1.GenericArguments.Count)
                {
                    return false;
                }
                return AreSignaturesEqual(p0, p1);
            }
            return false;
        }

        /// <summary>
        /// Signatures must agree on calling convention, HasThis, ExplicitThis, parameters and
        /// return type.
        /// </summary>
        private static bool AreSignaturesEqual(IMethodSignature p0, IMethodSignature p1)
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
            IParameterDeclarationCollection collection2 = p1.Parameters;
            // Different parameter counts are tolerated only when both signatures use variable
            // arguments. Only the common prefix is then compared, and the scan stops early at p0's
            // first null parameter type. For example, (int, string) against (int, string, double),
            // both varargs, passes on to the return type check.
            if (parameters.Count != collection2.Count)
            {
                if ((p0.CallingConvention != MethodCallingConvention.VariableArguments) || (p1.CallingConvention != MethodCallingConvention.VariableArguments))
                {
                    return false;
                }
                for (int j = 0; (j < parameters.Count) && (j < collection2.Count); j++)
                {
                    if (parameters[j].ParameterType == null)
                    {
                        break;
                    }
                    if (!parameters[j].ParameterType.Equals(collection2[j].ParameterType))
                    {
                        return false;
                    }
                }
            }
            else
            {
                for (int i = 0; i < parameters.Count; i++)
                {
                    IType parameterType = parameters[i].ParameterType;
                    IType type2 = collection2[i].ParameterType;
                    // With equal counts, a null parameter type matches only null.
                    if (parameterType == null)
                    {
                        if (type2 != null)
                        {
                            return false;
                        }
                        continue;
                    }
                    if (!parameterType.Equals(type2))
                    {
                        return false;
                    }
                }
            }
            // Return types are compared last.
            return p0.ReturnType.Type.Equals(p1.ReturnType.Type);
        }

        /// <summary>
        /// Orders by declaring type, name, parameter count, each parameter type in order, return
        /// type and finally generic arity; calling convention takes no part.
        /// </summary>
        internal static int CompareMethodReferences(IMethodReference p0, IMethodReference p1)
        {
            int num = p0.DeclaringType.CompareTo(p1.DeclaringType);
            if (num != 0)
            {
                return num;
            }
            int num2 = p0.Name.CompareTo(p1.Name);
            if (num2 != 0)
            {
                return num2;
            }
            int num3 = p0.Parameters.Count.CompareTo(p1.Parameters.Count);
            if (num3 != 0)
            {
                return num3;
            }
            for (int i = 0; i < p0.Parameters.Count; i++)
            {
                int num5 = p0.Parameters[i].ParameterType.CompareTo(p1.Parameters[i].ParameterType);
                if (num5 != 0)
                {
                    return num5;
                }
            }
            int num6 = p0.ReturnType.Type.CompareTo(p1.ReturnType.Type);
            if (num6 != 0)
            {
                return num6;
            }
            int num7 = p0.GenericArguments.Count.CompareTo(p1.GenericArguments.Count);
            if (num7 != 0)
            {
                return num7;
            }
            return 0;
        }

        /// <summary>
        /// Produces "DeclaringType.Name&lt;args&gt;(params) : ReturnType", writing each piece
        /// through its ToString with an invariant-culture writer. For example, method M on type T
        /// with generic argument int, one string parameter, varargs and a void return reads
        /// "T.M&lt;int&gt;(string, ...) : void" when those types print as those names.
        /// </summary>
        internal static string GetMethodDisplayString(IMethodReference p0)
        {
            using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture))
            {
                writer.Write(p0.Name);
                ITypeCollection genericArguments = p0.GenericArguments;
                if (genericArguments.Count != 0)
                {
                    writer.Write("<");
                    for (int j = 0; j < genericArguments.Count; j++)
                    {
                        if (j != 0)
                        {
                            writer.Write(",");
                        }
                        // A null generic argument is written as "?".
                        if (genericArguments[j] != null)
                        {
                            writer.Write(genericArguments[j].ToString());
                        }
                        else
                        {
                            writer.Write("?");
                        }
                    }
                    writer.Write(">");
                }
                writer.Write("(");
                IParameterDeclarationCollection parameters = p0.Parameters;
                for (int i = 0; i < parameters.Count; i++)
                {
                    if (i != 0)
                    {
                        writer.Write(", ");
                    }
                    writer.Write(parameters[i].ParameterType.ToString());
                }
                // Varargs signatures end with "...", preceded by a comma when there are fixed
                // parameters.
                if (p0.CallingConvention == MethodCallingConvention.VariableArguments)
                {
                    if (p0.Parameters.Count > 0)
                    {
                        writer.Write(", ");
                    }
                    writer.Write("...");
                }
                writer.Write(")");
                writer.Write(" : ");
                writer.Write(p0.ReturnType.Type);
                return (p0.DeclaringType.ToString() + "." + writer.ToString());
            }
        }

        /// <summary>
        /// Name, event type and declaring type must all match. There is no identity shortcut, so
        /// even p0 == p1 checks all three.
        /// </summary>
        internal static bool AreEventReferencesEqual(IEventReference p0, IEventReference p1)
        {
            if (!p0.Name.Equals(p1.Name))
            {
                return false;
            }
            if (!p0.EventType.Equals(p1.EventType))
            {
                return false;
            }
            return p0.DeclaringType.Equals(p1.DeclaringType);
        }

        /// <summary>
        /// Orders by declaring type, then name, then event type.
        /// </summary>
        internal static int CompareEventReferences(IEventReference p0, IEventReference p1)
        {
            int num = p0.DeclaringType.CompareTo(p1.DeclaringType);
            if (num != 0)
            {
                return num;
            }
            int num2 = p0.Name.CompareTo(p1.Name);
            if (num2 != 0)
            {
                return num2;
            }
            int num3 = p0.EventType.CompareTo(p1.EventType);
            if (num3 != 0)
            {
                return num3;
            }
            return 0;
        }

        /// <summary>
        /// Properties, indexers included, must match on name, property type, each parameter type in
        /// order, and finally declaring type.
        /// </summary>
        internal static bool ArePropertyReferencesEqual(IPropertyReference p0, IPropertyReference p1)
        {
            if (!p0.Name.Equals(p1.Name))
            {
                return false;
            }
            if (!p0.PropertyType.Equals(p1.PropertyType))
            {
                return false;
            }
            IParameterDeclarationCollection parameters = p0.Parameters;
            IParameterDeclarationCollection collection2 = p1.Parameters;
            if (parameters.Count != collection2.Count)
            {
                return false;
            }
            for (int i = 0; i < parameters.Count; i++)
            {
                if (!parameters[i].ParameterType.Equals(collection2[i].ParameterType))
                {
                    return false;
                }
            }
            return p0.DeclaringType.Equals(p1.DeclaringType);
        }

        /// <summary>
        /// Orders by declaring type, name and property type only; parameters take no part.
        /// </summary>
        internal static int ComparePropertyReferences(IPropertyReference p0, IPropertyReference p1)
        {
            int num = p0.DeclaringType.CompareTo(p1.DeclaringType);
            if (num != 0)
            {
                return num;
            }
            int num2 = p0.Name.CompareTo(p1.Name);
            if (num2 != 0)
            {
                return num2;
            }
            int num3 = p0.PropertyType.CompareTo(p1.PropertyType);
            if (num3 != 0)
            {
                return num3;
            }
            return 0;
        }

        /// <summary>
        /// p0's name must be non-null, and name, version and culture must match exactly. Culture is
        /// compared as given, with no mapping of empty to "neutral". Public key tokens then decide:
        /// both null is equal, two present tokens must match byte for byte, and one null with the
        /// other present is unequal.
        /// </summary>
        internal static bool AreAssemblyReferencesEqual(IAssemblyReference p0, IAssemblyReference p1)
        {
            if (((p0.Name != null) && (p0.Name == p1.Name)) && ((p0.Version == p1.Version) && (p0.Culture == p1.Culture)))
            {
                byte[] publicKeyToken = p0.PublicKeyToken;
                byte[] buffer2 = p1.PublicKeyToken;
                if ((publicKeyToken == null) && (buffer2 == null))
                {
                    return true;
                }
                if ((publicKeyToken != null) && (buffer2 != null))
                {
                    if (publicKeyToken.Length != buffer2.Length)
                    {
                        return false;
                    }
                    for (int i = 0; i < publicKeyToken.Length; i++)
                    {
                        if (publicKeyToken[i] != buffer2[i])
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
        /// Orders by name, then version, then culture with null or empty treated as "neutral", then
        /// public key token. A missing or empty token sorts before a present one.
        /// </summary>
        internal static int CompareAssemblyReferences(IAssemblyReference p0, IAssemblyReference p1)
        {
            int num = p0.Name.CompareTo(p1.Name);
            if (num != 0)
            {
                return num;
            }
            int num2 = p0.Version.CompareTo(p1.Version);
            if (num2 != 0)
            {
                return num2;
            }
            string culture = ((p0.Culture == null) || (p0.Culture.Length == 0)) ? "neutral" : p0.Culture;
            string str2 = ((p1.Culture == null) || (p1.Culture.Length == 0)) ? "neutral" : p1.Culture;
            int num3 = culture.CompareTo(str2);
            if (num3 != 0)
            {
                return num3;
            }
            byte[] publicKeyToken = p0.PublicKeyToken;
            byte[] buffer2 = p1.PublicKeyToken;
            bool flag = (publicKeyToken == null) || (publicKeyToken.Length == 0);
            bool flag2 = (buffer2 == null) || (buffer2.Length == 0);
            if (!flag || !flag2)
            {
                if (flag && !flag2)
                {
                    return -1;
                }
                if (!flag && flag2)
                {
                    return 1;
                }
                // Equal-length tokens are compared byte by byte as unsigned values, so a token
                // starting 0x0a sorts before one starting 0x0b. Tokens of different lengths fall
                // back to comparing their hex strings, so "0a" sorts before "0a00".
                if (publicKeyToken.Length == buffer2.Length)
                {
                    for (int i = 0; i < publicKeyToken.Length; i++)
                    {
                        if (publicKeyToken[i] != buffer2[i])
                        {
                            if (publicKeyToken[i] >= buffer2[i])
                            {
                                return 1;
                            }
                            return -1;
                        }
                    }
                }
                else
                {
                    int num5 = FormatPublicKeyToken(p0.PublicKeyToken).CompareTo(FormatPublicKeyToken(p1.PublicKeyToken));
                    if (num5 != 0)
                    {
                        return num5;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Builds "Name, Version=..., Culture=..., PublicKeyToken=...", with an empty or null
        /// culture written as "neutral" and the token in lowercase hex or "null". ",
        /// Retargetable=Yes" is appended only for retargetable references. string.Concat writes the
        /// version through its own ToString.
        /// </summary>
        internal static string GetAssemblyNameString(IAssemblyReference p0)
        {
            return string.Concat(new object[] { p0.Name, ", Version=", p0.Version, ", Culture=", (((p0.Culture == null) || (p0.Culture.Length == 0)) ? "neutral" : p0.Culture), ", PublicKeyToken=", FormatPublicKeyToken(p0.PublicKeyToken), p0.Retargetable ? ", Retargetable=Yes" : string.Empty });
        }

        /// <summary>
        /// Each byte becomes two lowercase hex digits, so {0x0A, 0xFF} gives "0aff"; a null or
        /// empty token gives the word "null".
        /// </summary>
        private static string FormatPublicKeyToken(byte[] p0)
        {
            if ((p0 != null) && (p0.Length != 0))
            {
                string[] strArray = new string[p0.Length];
                for (int i = 0; i < p0.Length; i++)
                {
                    strArray[i] = p0[i].ToString("x2", CultureInfo.InvariantCulture);
                }
                return string.Concat(strArray);
            }
            return "null";
        }

        /// <summary>
        /// Orders arrays by rank, then by each dimension's lower and then upper bound in order, and
        /// only then by element type. For example, any rank-1 array sorts before any rank-2 array.
        /// </summary>
        internal static int CompareArrayTypes(IArrayType p0, IArrayType p1)
        {
            int count = p0.Dimensions.Count;
            if (count < p1.Dimensions.Count)
            {
                return -1;
            }
            if (count > p1.Dimensions.Count)
            {
                return 1;
            }
            for (int i = 0; i < count; i++)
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
            return p0.ElementType.CompareTo(p1.ElementType);
        }

        /// <summary>
        /// Writes the element type followed by brackets, with one comma between dimensions, e.g.
        /// "T[,]" for rank 2 with no bounds shown. In each slot, a lower bound of 0 with upper -1,
        /// or both bounds -1, prints nothing. Any other pair prints "lower..upper" with -1 shown as
        /// ".", so bounds 0 and 4 give "0..4" and -1 with 5 gives "...5".
        /// </summary>
        internal static string GetArrayTypeString(IArrayType p0)
        {
            string str;
            using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture))
            {
                writer.Write(p0.ElementType.ToString());
                writer.Write("[");
                IArrayDimensionCollection dimensions = p0.Dimensions;
                for (int i = 0; i < dimensions.Count; i++)
                {
                    if (i != 0)
                    {
                        writer.Write(",");
                    }
                    if ((dimensions[i].LowerBound != 0) || (dimensions[i].UpperBound != -1))
                    {
                        if ((dimensions[i].LowerBound != -1) || (dimensions[i].UpperBound != -1))
                        {
                            string str2 = (dimensions[i].LowerBound != -1) ? dimensions[i].LowerBound.ToString(CultureInfo.InvariantCulture) : ".";
                            writer.Write(str2);
                            writer.Write("..");
                            string str3 = (dimensions[i].UpperBound != -1) ? dimensions[i].UpperBound.ToString(CultureInfo.InvariantCulture) : ".";
                            writer.Write(str3);
                        }
                    }
                }
                writer.Write("]");
                str = writer.ToString();
            }
            return str;
        }
    }
}
