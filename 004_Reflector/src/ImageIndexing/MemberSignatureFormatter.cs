/*
 * Builds display strings for code-model members and answers a few questions about them. FormatName
 * gives a member's short form, FormatTypeFullName adds the namespace and nesting, and
 * FormatMemberReference joins the two with a dot. Method signatures also add parameter types,
 * varargs and the return type. The type tests resolve a reference and look only at its direct base
 * type, and the event helpers resolve the accessor methods that IsStatic and GetVisibility
 * combine. Every public method is static, and the only constructor is private.
 */
using Reflector.CodeModel;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;

namespace Reflector.ImageIndexing {
    
    internal sealed class MemberSignatureFormatter {
        
        private MemberSignatureFormatter() {
        }

        public static string FormatName(IEventReference eventReference) {
            return eventReference.Name;
        }

        /// <summary>
        /// Returns just the name for an enum's own constants, where the field's type equals its
        /// declaring type and that type resolves to an enum. Any other field gives the name, " : ",
        /// and the field type's ToString text.
        /// </summary>
        public static string FormatName(IFieldReference field) {
            IType fieldType = field.FieldType;
            IType declaringType = field.DeclaringType;
            // Only a field typed as its own declaring type goes on to the check, so other fields
            // skip the Resolve call inside IsEnumType.
            if (fieldType.Equals(declaringType)) {
                ITypeReference reference = fieldType as ITypeReference;
                if ((reference != null) && IsEnumType(reference)) {
                    return field.Name;
                }
            }
            return (field.Name + " : " + field.FieldType.ToString());
        }

        /// <summary>
        /// A non-generic method returns its bare name. Generic arguments are joined with ", " and a
        /// null argument prints as "???", so two arguments with the second null give "Name&lt;A,
        /// ???&gt;".
        /// </summary>
        public static string FormatName(IMethodReference method) {
            ITypeCollection genericArguments = method.GenericArguments;
            if (genericArguments.Count <= 0) {
                return method.Name;
            }
            using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture)) {
                for (int i = 0; i < genericArguments.Count; i++) {
                    if (i != 0) {
                        writer.Write(", ");
                    }
                    IType type = genericArguments[i];
                    if (type != null) {
                        writer.Write(type.ToString());
                        continue;
                    }
                    writer.Write("???");
                }
                return (method.Name + "<" + writer.ToString() + ">");
            }
        }

        /// <summary>
        /// A property without parameters gives "Name : T". An indexer lists its parameter types in
        /// brackets, so two parameters give "Name[A, B] : T".
        /// </summary>
        public static string FormatName(IPropertyReference property) {
            IParameterDeclarationCollection parameters = property.Parameters;
            if (parameters.Count <= 0) {
                return (property.Name + " : " + property.PropertyType.ToString());
            }
            using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture)) {
                for (int i = 0; i < parameters.Count; i++) {
                    if (i != 0) {
                        writer.Write(", ");
                    }
                    writer.Write(parameters[i].ParameterType.ToString());
                }
                return (property.Name + "[" + writer.ToString() + "] : " + property.PropertyType.ToString());
            }
        }

        /// <summary>
        /// Null throws NotSupportedException. Unlike the method overload, arguments are joined with
        /// a bare comma and a null argument writes nothing, so a null second argument gives
        /// "Name&lt;A,&gt;".
        /// </summary>
        public static string FormatName(ITypeReference typeReference) {
            if (typeReference == null) {
                throw new NotSupportedException();
            }
            ITypeCollection genericArguments = typeReference.GenericArguments;
            if (genericArguments.Count <= 0) {
                return typeReference.Name;
            }
            using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture)) {
                for (int i = 0; i < genericArguments.Count; i++) {
                    if (i != 0) {
                        writer.Write(",");
                    }
                    IType type = genericArguments[i];
                    if (type != null) {
                        writer.Write(type.ToString());
                    }
                }
                return (typeReference.Name + "<" + writer.ToString() + ">");
            }
        }

        /// <summary>
        /// A nested type recurses through its owner and uses "+", so type C nested in B in
        /// namespace N gives "N.B+C". An empty namespace gives the formatted name alone.
        /// </summary>
        public static string FormatTypeFullName(ITypeReference typeReference) {
            if (typeReference == null) {
                throw new NotSupportedException();
            }
            ITypeReference owner = typeReference.Owner as ITypeReference;
            if (owner != null) {
                return (FormatTypeFullName(owner) + "+" + FormatName(typeReference));
            }
            string str = typeReference.Namespace;
            if (str.Length == 0) {
                return FormatName(typeReference);
            }
            return (str + "." + FormatName(typeReference));
        }

        /// <summary>
        /// True when the resolved declaration's direct base type is System.ValueType or
        /// System.Enum. An unresolvable reference, or one with no base type, gives false.
        /// </summary>
        public static bool IsValueType(ITypeReference typeReference) {
            if (typeReference == null) {
                return false;
            }
            ITypeDeclaration declaration = typeReference.Resolve();
            if (declaration != null) {
                ITypeReference baseType = declaration.BaseType;
                if (baseType != null) {
                    // The namespace is checked only after the name matches, so a base type named
                    // ValueType outside System gives false.
                    if (baseType.Name == "ValueType") {
                        return (baseType.Namespace == "System");
                    }
                    if (baseType.Name == "Enum") {
                        return (baseType.Namespace == "System");
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// System.MulticastDelegate itself is excluded. Any other type counts as a delegate when
        /// its direct base is System.MulticastDelegate or System.Delegate.
        /// </summary>
        public static bool IsDelegateType(ITypeReference typeReference) {
            if (typeReference == null) {
                return false;
            }
            if ((typeReference.Name == "MulticastDelegate") && (typeReference.Namespace == "System")) {
                return false;
            }
            ITypeDeclaration declaration = typeReference.Resolve();
            if (declaration == null) {
                return false;
            }
            ITypeReference baseType = declaration.BaseType;
            if (((baseType != null) && (baseType.Namespace == "System")) && ((baseType.Name == "MulticastDelegate") && (baseType.Namespace == "System"))) {
                return true;
            }
            return (((baseType != null) && (baseType.Namespace == "System")) && ((baseType.Name == "Delegate") && (baseType.Namespace == "System")));
        }

        /// <summary>
        /// Uses the same base-type test as IsValueType but accepts only System.Enum; this is what
        /// lets FormatName(IFieldReference) leave the type off enum constants.
        /// </summary>
        public static bool IsEnumType(ITypeReference typeReference) {
            if (typeReference == null) {
                return false;
            }
            ITypeDeclaration declaration = typeReference.Resolve();
            if (declaration != null) {
                ITypeReference baseType = declaration.BaseType;
                if (baseType != null) {
                    if (baseType.Name == "Enum") {
                        return (baseType.Namespace == "System");
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// A declaring type that is not an ITypeReference becomes null here, and FormatTypeFullName
        /// rejects it with NotSupportedException.
        /// </summary>
        public static string FormatMemberReference(IEventReference eventReference) {
            return (FormatTypeFullName(eventReference.DeclaringType as ITypeReference) + "." + FormatName(eventReference));
        }

        public static string FormatMemberReference(IFieldReference field) {
            return (FormatTypeFullName(field.DeclaringType as ITypeReference) + "." + FormatName(field));
        }

        /// <summary>
        /// A method declared on an array type uses the array's ToString text as its prefix, and any
        /// other declarer that is not a type throws NotSupportedException.
        /// </summary>
        public static string FormatMemberReference(IMethodReference method) {
            ITypeReference declaringType = method.DeclaringType as ITypeReference;
            if (declaringType != null) {
                return (FormatTypeFullName(declaringType) + "." + FormatMethodSignature(method));
            }
            IArrayType arrayType = method.DeclaringType as IArrayType;
            if (arrayType == null) {
                throw new NotSupportedException();
            }
            return (arrayType.ToString() + "." + FormatMethodSignature(method));
        }

        public static string FormatMemberReference(IPropertyReference property) {
            return (FormatTypeFullName(property.DeclaringType as ITypeReference) + "." + FormatName(property));
        }

        /// <summary>
        /// Produces "Name(P1, P2) : R", and constructors named .ctor or .cctor leave out the " : R"
        /// part.
        /// </summary>
        public static string FormatMethodSignature(IMethodReference method) {
            using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture)) {
                writer.Write(FormatName(method));
                writer.Write("(");
                IParameterDeclarationCollection parameters = method.Parameters;
                for (int i = 0; i < parameters.Count; i++) {
                    if (i != 0) {
                        writer.Write(", ");
                    }
                    writer.Write(parameters[i].ParameterType.ToString());
                }
                // A varargs method with parameters A and B gives "Name(A, B, ...)", and one with
                // no parameters gives "Name(...)".
                if (method.CallingConvention == MethodCallingConvention.VariableArguments) {
                    if (method.Parameters.Count > 0) {
                        writer.Write(", ");
                    }
                    writer.Write("...");
                }
                writer.Write(")");
                if ((method.Name != ".ctor") && (method.Name != ".cctor")) {
                    writer.Write(" : ");
                    writer.Write(method.ReturnType.Type.ToString());
                }
                return writer.ToString();
            }
        }

        /// <summary>
        /// An event is static when any of its resolved add, remove or invoke methods is static, and
        /// missing accessors are skipped.
        /// </summary>
        public static bool IsStatic(IEventReference eventReference) {
            bool flag = false;
            if (GetAddMethod(eventReference) != null) {
                flag |= GetAddMethod(eventReference).Static;
            }
            if (GetRemoveMethod(eventReference) != null) {
                flag |= GetRemoveMethod(eventReference).Static;
            }
            if (GetInvokeMethod(eventReference) != null) {
                flag |= GetInvokeMethod(eventReference).Static;
            }
            return flag;
        }

        /// <summary>
        /// A property is static when its resolved getter or setter is static, and an unresolvable
        /// property or accessor counts as false.
        /// </summary>
        public static bool IsStatic(IPropertyReference property) {
            bool flag = false;
            IPropertyDeclaration declaration = property.Resolve();
            if (declaration != null) {
                IMethodReference setMethod = declaration.SetMethod;
                IMethodDeclaration setDeclaration = (setMethod != null) ? setMethod.Resolve() : null;
                IMethodReference getMethod = declaration.GetMethod;
                IMethodDeclaration getDeclaration = (getMethod != null) ? getMethod.Resolve() : null;
                flag |= (setDeclaration != null) && setDeclaration.Static;
                flag |= (getDeclaration != null) && getDeclaration.Static;
            }
            return flag;
        }

        /// <summary>
        /// Visibility comes from the accessors that exist. When all present accessors agree, that
        /// value is returned, while a mismatch or no accessor at all falls back to Public; for
        /// example, add and remove present with different visibilities give Public.
        /// </summary>
        public static MethodVisibility GetVisibility(IEventReference eventReference) {
            IMethodDeclaration addMethod = GetAddMethod(eventReference);
            IMethodDeclaration removeMethod = GetRemoveMethod(eventReference);
            IMethodDeclaration invokeMethod = GetInvokeMethod(eventReference);
            // The branches go from three accessors down to one, so each combination of present
            // accessors reaches exactly one branch.
            if (((addMethod != null) && (removeMethod != null)) && (invokeMethod != null)) {
                if ((addMethod.Visibility == removeMethod.Visibility) && (addMethod.Visibility == invokeMethod.Visibility)) {
                    return addMethod.Visibility;
                }
            } else if ((addMethod != null) && (removeMethod != null)) {
                if (addMethod.Visibility == removeMethod.Visibility) {
                    return addMethod.Visibility;
                }
            } else if ((addMethod != null) && (invokeMethod != null)) {
                if (addMethod.Visibility == invokeMethod.Visibility) {
                    return addMethod.Visibility;
                }
            } else if ((removeMethod != null) && (invokeMethod != null)) {
                if (removeMethod.Visibility == invokeMethod.Visibility) {
                    return removeMethod.Visibility;
                }
            } else {
                if (addMethod != null) {
                    return addMethod.Visibility;
                }
                if (removeMethod != null) {
                    return removeMethod.Visibility;
                }
                if (invokeMethod != null) {
                    return invokeMethod.Visibility;
                }
            }
            return MethodVisibility.Public;
        }

        /// <summary>
        /// With both accessors, a shared visibility is returned and a mismatch gives Public. With
        /// one accessor its visibility is used, and an unresolvable property or missing accessors
        /// give Public.
        /// </summary>
        public static MethodVisibility GetVisibility(IPropertyReference property) {
            MethodVisibility visibility = MethodVisibility.Public;
            IPropertyDeclaration declaration = property.Resolve();
            if (declaration != null) {
                IMethodReference setMethod = declaration.SetMethod;
                IMethodDeclaration setDeclaration = (setMethod != null) ? setMethod.Resolve() : null;
                IMethodReference getMethod = declaration.GetMethod;
                IMethodDeclaration getDeclaration = (getMethod != null) ? getMethod.Resolve() : null;
                if ((setDeclaration != null) && (getDeclaration != null)) {
                    if (getDeclaration.Visibility == setDeclaration.Visibility) {
                        visibility = getDeclaration.Visibility;
                    }
                    return visibility;
                }
                if (setDeclaration != null) {
                    return setDeclaration.Visibility;
                }
                if (getDeclaration != null) {
                    visibility = getDeclaration.Visibility;
                }
            }
            return visibility;
        }

        /// <summary>
        /// Each accessor helper resolves the event and then the accessor reference. It returns null
        /// when the event declares no such accessor, and otherwise whatever the accessor's Resolve
        /// returns.
        /// </summary>
        public static IMethodDeclaration GetAddMethod(IEventReference eventReference) {
            IEventDeclaration declaration = eventReference.Resolve();
            if (declaration.AddMethod != null) {
                return declaration.AddMethod.Resolve();
            }
            return null;
        }

        public static IMethodDeclaration GetRemoveMethod(IEventReference eventReference) {
            IEventDeclaration declaration = eventReference.Resolve();
            if (declaration.RemoveMethod != null) {
                return declaration.RemoveMethod.Resolve();
            }
            return null;
        }

        public static IMethodDeclaration GetInvokeMethod(IEventReference eventReference) {
            IEventDeclaration declaration = eventReference.Resolve();
            if (declaration.InvokeMethod != null) {
                return declaration.InvokeMethod.Resolve();
            }
            return null;
        }
    }
}
