/*
 * Substitutes generic arguments into a type tree and returns a copy in which generic parameters
 * and arguments are bound to the supplied providers. InstantiateType recurses through type
 * instances, arrays, pointers, by-reference types and optional or required modifiers, rebuilding
 * each wrapper around its instantiated element type. A parameter or argument whose owner is a type
 * reference is bound through the type provider, and one owned by a method reference through the
 * method provider; a null provider leaves it unchanged. Function pointers and unrecognised type
 * kinds throw NotSupportedException.
 */
using System;
using Reflector.CodeModel;
using Reflector.CodeModel.Memory;

namespace Reflector.Comparison {
    internal static class TypeInstantiator {
        public static IType InstantiateType(IType type, IGenericArgumentProvider typeArgumentProvider, IGenericArgumentProvider methodArgumentProvider) {
            if (type is ITypeReference reference) {
                // Only generic instances are rebuilt: each argument is instantiated in turn and a
                // new TypeInstanceReference keeps the same generic type. For example, List<T> with
                // a type provider holding [int] becomes List<int>. A non-generic reference is
                // returned as is, not copied.
                if (reference.GenericType != null) {
                    IType[] genericArguments = new IType[reference.GenericArguments.Count];
                    for (int i = 0; i < genericArguments.Length; i++) {
                        genericArguments[i] = InstantiateType(reference.GenericArguments[i], typeArgumentProvider, methodArgumentProvider);
                    }
                    ITypeReference typeInstanceReference = new TypeInstanceReference();
                    typeInstanceReference.GenericType = reference.GenericType;
                    typeInstanceReference.GenericArguments.AddRange(genericArguments);
                    return typeInstanceReference;
                }
                return reference;
            }
            if (type is IArrayType arrayType) {
                IArrayType newArrayType = new ArrayType();
                newArrayType.ElementType = InstantiateType(arrayType.ElementType, typeArgumentProvider, methodArgumentProvider);
                // Dimensions are copied across unchanged; only the element type is instantiated.
                newArrayType.Dimensions.AddRange(arrayType.Dimensions);
                return newArrayType;
            }
            if (type is IPointerType pointerType) {
                IPointerType newPointerType = new PointerType();
                newPointerType.ElementType = InstantiateType(pointerType.ElementType, typeArgumentProvider, methodArgumentProvider);
                return newPointerType;
            }
            if (type is IReferenceType referenceType) {
                IReferenceType newReferenceType = new Reflector.CodeModel.Memory.ReferenceType();
                newReferenceType.ElementType = InstantiateType(referenceType.ElementType, typeArgumentProvider, methodArgumentProvider);
                return newReferenceType;
            }
            if (type is IOptionalModifier optionalModifier) {
                IOptionalModifier newOptionalModifier = new OptionalModifier();
                // The cast back to ITypeReference holds for a reference modifier, since the
                // reference branch returns either the same reference or a new
                // TypeInstanceReference.
                newOptionalModifier.Modifier = (ITypeReference)InstantiateType(optionalModifier.Modifier, typeArgumentProvider, methodArgumentProvider);
                newOptionalModifier.ElementType = InstantiateType(optionalModifier.ElementType, typeArgumentProvider, methodArgumentProvider);
                return newOptionalModifier;
            }
            if (type is IRequiredModifier requiredModifier) {
                IRequiredModifier newRequiredModifier = new global::Reflector.CodeModel.Memory.RequiredModifier();
                newRequiredModifier.Modifier = (ITypeReference)InstantiateType(requiredModifier.Modifier, typeArgumentProvider, methodArgumentProvider);
                newRequiredModifier.ElementType = InstantiateType(requiredModifier.ElementType, typeArgumentProvider, methodArgumentProvider);
                return newRequiredModifier;
            }
            if (type is IFunctionPointer) {
                throw new NotSupportedException("TypeInstanceDeclaration:InstantiateType:FunctionPointer");
            }
            if (type is IGenericParameter parameter) {
                if (parameter.Owner is ITypeReference) {
                    if (typeArgumentProvider != null) {
                        // Position indexes the provider's argument list directly, so position 1 of
                        // a type with two parameters yields the second argument.
                        return typeArgumentProvider.GenericArguments[parameter.Position];
                    }
                    return parameter;
                }
                // Owners other than type or method references cannot be bound to either provider,
                // so they throw.
                if (!(parameter.Owner is IMethodReference)) {
                    throw new NotSupportedException("Instantiate type failed for generic parameter.");
                }
                if (methodArgumentProvider != null) {
                    return methodArgumentProvider.GenericArguments[parameter.Position];
                }
                return parameter;
            }
            if (!(type is IGenericArgument argument)) {
                throw new NotSupportedException("Instantiate type failed.");
            }
            // A generic argument is resolved first; only when that gives another generic argument
            // that is not a parameter does the method recurse on it, otherwise it falls through to
            // rebinding by owner.
            IType typeArgument = argument.Resolve();
            if (typeArgument != null) {
                if ((typeArgument is IGenericArgument) && !(typeArgument is IGenericParameter)) {
                    return InstantiateType(typeArgument, typeArgumentProvider, methodArgumentProvider);
                }
            }
            if (argument.Owner is ITypeReference) {
                if (typeArgumentProvider != null) {
                    // The argument is not replaced by a concrete type but rebound: a new
                    // GenericArgument keeps the same position and takes the provider as owner, so
                    // it now points into the provider's argument list.
                    return new Reflector.CodeModel.Memory.GenericArgument {
                        Owner = typeArgumentProvider,
                        Position = argument.Position
                    };
                }
                return argument;
            }
            if (!(argument.Owner is IMethodReference)) {
                throw new NotSupportedException("Instantiate type failed for generic argument.");
            }
            // Same rebinding for arguments owned by a method reference, using the method provider.
            if (methodArgumentProvider != null) {
                return new Reflector.CodeModel.Memory.GenericArgument {
                    Owner = methodArgumentProvider,
                    Position = argument.Position
                };
            }
            return argument;
        }
    }
}
