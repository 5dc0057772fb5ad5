/*
 * Walks the dependencies of a code-model item, which may be a method, type, namespace, module or
 * assembly, one at a time, and reports for each one whether it lies outside that item. The
 * constructor picks the source. A method's dependencies come straight from DependencyCollector,
 * while the other scopes go through TypeEnumerator, which collects the dependencies of each type
 * in turn. MoveNext pulls the next item, marks repeats through the visited table, and asks
 * ReferenceMatcher whether the analyzed item contains it. IsCurrentDependency then reports the
 * answer for the current item, and GetCount forwards a progress figure when the source can give
 * one.
 */
namespace Reflector.Analyzer
{
    using System;
    using Reflector.CodeModel;
    using System.Collections;
    using Reflector;
    using Reflector.Common;

    class DependencyEnumerator : IEnumerator, IItemCounter
    {
        /// <summary>
        /// The item being analyzed; MoveNext matches each new dependency against it.
        /// </summary>
        object value;
        /// <summary>
        /// Source of raw dependencies, chosen once in the constructor by the runtime kind of value.
        /// </summary>
        IEnumerator enumerator;
        /// <summary>
        /// Answer for the current item: true when it is new and not contained in value, false for a
        /// repeat or an internal reference.
        /// </summary>
        bool used;

        /// <summary>
        /// Items already returned, used as a set; the stored value is always true.
        /// </summary>
        IDictionary visited = new Hashtable();

        public DependencyEnumerator(object value)
        {
            this.value = value;

            // The checks are separate ifs, so if value matched more than one interface, the last
            // matching branch would set the enumerator; a value of none of these kinds leaves the
            // enumerator null.
            if (value is IMethodDeclaration)
            {
                // A method's dependencies are collected here into one collection, while type-based
                // scopes are collected one type at a time by TypeEnumerator.
                this.enumerator = DependencyCollector.CollectMethodDependencies((IMethodDeclaration)value).GetEnumerator();
            }
            if (value is ITypeDeclaration)
            {
                this.enumerator = new TypeEnumerator((ITypeDeclaration)value);
            }
            if (value is INamespace)
            {
                this.enumerator = new TypeEnumerator((INamespace)value);
            }
            if (value is IModule)
            {
                this.enumerator = new TypeEnumerator((IModule)value);
            }
            if (value is IAssembly)
            {
                this.enumerator = new TypeEnumerator((IAssembly)value);
            }
        }

        #region TypeEnumerator

        /// <summary>
        /// Flattens a scope into an array of type declarations and yields the dependencies of each
        /// type in order. A type's dependencies are collected only after the previous type's are
        /// used up.
        /// </summary>
        class TypeEnumerator : IEnumerator, IItemCounter
        {
            /// <summary>
            /// Types to visit; nested types are not listed separately because
            /// CollectTypeDependencies recurses into them.
            /// </summary>
            ITypeDeclaration[] components;
            /// <summary>
            /// Position in components: -1 before the first MoveNext, and it stays at
            /// components.Length once the end is reached.
            /// </summary>
            int index;
            /// <summary>
            /// Enumerator over the current type's dependencies; null until the first type is
            /// opened.
            /// </summary>
            IEnumerator memberEnumerator;
            public TypeEnumerator(IAssembly value)
            {
                // Gathers the types of every module of the assembly into one list before copying
                // them to an array.
                ArrayList arrayList = new ArrayList(0);
                foreach(IModule module in value.Modules)
                {
                    arrayList.AddRange(module.Types);
                }
                this.components = new ITypeDeclaration[arrayList.Count];
                arrayList.CopyTo(this.components, 0);
                // Every constructor ends by placing the enumerator before the first type.
                this.Reset();
            }

            public TypeEnumerator(IModule value)
            {
                this.components = new ITypeDeclaration[value.Types.Count];
                value.Types.CopyTo(components, 0);
                this.Reset();
            }

            public TypeEnumerator(INamespace value)
            {
                this.components = new ITypeDeclaration[value.Types.Count];
                value.Types.CopyTo(components, 0);
                this.Reset();
            }

            public TypeEnumerator(ITypeDeclaration value)
            {
                this.components = new ITypeDeclaration[] { value };
                this.Reset();
            }
            /// <summary>
            /// Returns progress as a whole percentage of types opened, not a count of items. With 4
            /// types and index 1 it returns 100 / 4 = 25; after the end, index is 4 and it returns
            /// 100; before the first MoveNext, index -1 gives 0.
            /// </summary>
            public int GetCount()
            {
                if (index == -1 || this.components.Length == 0)
                {
                    return 0;
                }
                else
                {
                    // A scope with no types has Length 0 and returns 0 above, so this
                    // division is never reached with zero.
                    return (index * 100) / this.components.Length;
                }
            }

            /// <summary>
            /// Advances within the current type's dependencies, and when they run out, or none is
            /// open yet, opens the next type and tries again, so types with no dependencies are
            /// skipped. Example with two types holding 2 and 0 items: calls one and two return
            /// true, and call three opens type 1, finds it empty, moves index to 2 and returns
            /// false.
            /// </summary>
            public bool MoveNext()
            {
                while (this.memberEnumerator == null || !this.memberEnumerator.MoveNext())
                {
                    // This check before the increment keeps index at components.Length on calls
                    // after the end, so repeated MoveNext calls keep returning false and GetCount
                    // stays at 100.
                    if (index >= this.components.Length)
                    {
                        return false;
                    }
                    this.index++;
                    if (index >= this.components.Length)
                    {
                        return false;
                    }
                    // Builds the full list for this one type, including its nested types, methods
                    // and fields.
                    this.memberEnumerator = DependencyCollector.CollectTypeDependencies(this.components[index]).GetEnumerator();
                }
                return true;
            }

            public void Reset()
            {
                this.index = -1;
                this.memberEnumerator = null;
            }

            /// <summary>
            /// Valid only after MoveNext has returned true; before that memberEnumerator is null.
            /// </summary>
            public object Current
            {
                get { return this.memberEnumerator.Current; }
            }
        }
        #endregion

        /// <summary>
        /// Passes through the progress value of a TypeEnumerator; the plain collection enumerator
        /// used for a method has no counter, so it reports 0.
        /// </summary>
        public int GetCount()
        {
            IItemCounter counter = this.enumerator as IItemCounter;
            if (counter != null)
            {
                return counter.GetCount();
            }
            else
            {
                return 0;
            }
        }

        public bool IsCurrentDependency()
        {
            return this.used;
        }

        /// <summary>
        /// Returns the same end-of-sequence result as the source. Repeats are still returned, but
        /// with used set to false, so callers must check IsCurrentDependency rather than count
        /// every item. For example, a method that calls the same external method twice yields that
        /// reference twice, and only the first is marked.
        /// </summary>
        public bool MoveNext()
        {
            bool moveNext = this.enumerator.MoveNext();
            if (moveNext)
            {
                object value = this.enumerator.Current;
                // Hashtable lookups go through the item's Equals and GetHashCode, so two distinct
                // reference objects count as one only if those methods treat them as equal.
                if (this.visited.Contains(value))
                {
                    this.used = false;
                    return moveNext;
                }
                this.visited.Add(value, true);
                // An item is a dependency only when it lies outside the analyzed value; for an
                // assembly, a reference to one of its own types gives false.
                this.used = !ReferenceMatcher.Contains(this.value, value); 
            }
            return moveNext;
        }

        /// <summary>
        /// Rewinds the source and clears the visited set together, so a second pass reports each
        /// item as new again.
        /// </summary>
        public void Reset()
        {
            this.enumerator.Reset();
            this.visited.Clear();
        }

        public object Current
        {
            get { return this.enumerator.Current; }
        }

        #region DependencyCollector

        /// <summary>
        /// Static helpers, with a private constructor so no instance is made, that turn a type,
        /// method or field into a flat list of referenced items: type references, method
        /// references, field references and attribute constructors. The lists may hold duplicates,
        /// which the enumerator's visited table sorts out.
        /// </summary>
        sealed class DependencyCollector
        {
            private DependencyCollector()
            {
            }

            /// <summary>
            /// Adds attributes, base type and interfaces, then recurses into each nested type, and
            /// finally each method and each field; the list keeps this order.
            /// </summary>
            public static ICollection CollectTypeDependencies(ITypeDeclaration type)
            {
                ArrayList list = new ArrayList(0);
                list.AddRange(CollectAttributeDependencies(type));

                // The base type can be null, so it is followed only when present.
                if (type.BaseType != null)
                {
                    list.AddRange(CollectTypeReferences(type.BaseType));
                }

                foreach (ITypeReference interfaceType in type.Interfaces)
                {
                    list.AddRange(CollectTypeReferences(interfaceType));
                }
                foreach (ITypeDeclaration nestedType in type.NestedTypes)
                {
                    list.AddRange(CollectTypeDependencies(nestedType));
                }

                foreach (IMethodDeclaration method in type.Methods)
                {
                    list.AddRange(CollectMethodDependencies(method));
                }

                foreach (IFieldDeclaration field in type.Fields)
                {
                    list.AddRange(CollectFieldDependencies(field));
                }
                return list;
            }

            /// <summary>
            /// Covers the method's attributes and signature, and, when there is a body, its local
            /// variable types, catch types and every instruction operand that is a field, a method
            /// or a type.
            /// </summary>
            public static ICollection CollectMethodDependencies(IMethodDeclaration method)
            {
                ArrayList list = new ArrayList(0);
                list.AddRange(CollectAttributeDependencies(method));
                list.AddRange(CollectSignatureDependencies(method));
                // The body is tested with as, so a method whose body is not an IMethodBody
                // contributes only its attributes and signature.
                IMethodBody body = method.Body as IMethodBody;
                if (body != null)
                {
                    foreach (IVariableDeclaration variable in body.LocalVariables)
                    {
                        list.AddRange(CollectTypeReferences(variable.VariableType));
                    }

                    foreach (IExceptionHandler handler in body.ExceptionHandlers)
                    {
                        // If CatchType is null, CollectTypeReferences returns an empty list, since
                        // every as test in it fails on null.
                        list.AddRange(CollectTypeReferences(handler.CatchType));
                    }
                    foreach (IInstruction instruction in body.Instructions)
                    {
                        // The three tests below are independent, so an operand that matches more
                        // than one adds the items of each.
                        IFieldReference fieldReference = instruction.Value as IFieldReference;
                        if (fieldReference != null)
                        {
                            // Both the field's type and the field reference itself are added, so
                            // using a field counts as depending on the field and on its type.
                            list.AddRange(CollectFieldReferenceDependencies(fieldReference));
                            list.Add(fieldReference);
                        }
                        IMethodReference methodReference = instruction.Value as IMethodReference;
                        if (methodReference != null)
                        {
                            // The signature types are taken from the reference as used, before any
                            // switch to its generic definition.
                            list.AddRange(CollectSignatureDependencies(methodReference));
                            // A generic method instance is replaced by its definition, so
                            // different instantiations of one method collapse to a single
                            // reference.
                            IMethodReference generic = methodReference.GenericMethod;
                            if (null != generic)
                            {
                                methodReference = generic;
                            }
                            // The method itself is added only when its declaring type is an
                            // ITypeReference; otherwise only its signature types are recorded.
                            if (methodReference.DeclaringType is ITypeReference)
                            {
                                list.Add(methodReference);
                            }
                        }
                        IType instructionType = instruction.Value as IType;
                        if (instructionType != null)
                        {
                            // Type operands are broken down into the named type references they
                            // use.
                            list.AddRange(CollectTypeReferences(instructionType));
                        }
                    }
                }
                return list;
            }

            static ICollection CollectFieldDependencies(IFieldDeclaration field)
            {
                ArrayList list = new ArrayList(0);
                list.AddRange(CollectAttributeDependencies(field));
                list.AddRange(CollectTypeReferences(field.FieldType));
                return list;
            }

            static ICollection CollectSignatureDependencies(IMethodReference method)
            {
                ArrayList list = new ArrayList(0);
                if (method.ReturnType.Type != null)
                {
                    list.AddRange(CollectTypeReferences(method.ReturnType.Type));
                }
                foreach (IParameterDeclaration parameter in method.Parameters)
                {
                    list.AddRange(CollectTypeReferences(parameter.ParameterType));
                }
                return list;
            }

            static ICollection CollectFieldReferenceDependencies(IFieldReference field)
            {
                ArrayList list = new ArrayList(0);
                list.AddRange(CollectTypeReferences(field.FieldType));
                return list;
            }

            /// <summary>
            /// Records each attribute's constructor rather than the attribute type;
            /// ReferenceMatcher then places it through the constructor's declaring type.
            /// </summary>
            static ICollection CollectAttributeDependencies(ICustomAttributeProvider type)
            {
                ArrayList list = new ArrayList(0);
                foreach (ICustomAttribute attribute in type.Attributes)
                {
                    list.Add(attribute.Constructor);
                }
                return list;
            }

            /// <summary>
            /// Reduces a type to the named type references it uses. A named type gives itself or
            /// its generic definition; arrays, pointers and by-reference types give their element
            /// type; modifiers give both the element and the modifier type; function pointers give
            /// their return and parameter types. Null or unrecognized types give an empty list, and
            /// an array of pointers to T yields just [T].
            /// </summary>
            static ICollection CollectTypeReferences(IType type)
            {
                ArrayList list = new ArrayList(0);

                ITypeReference typeReference = type as ITypeReference;
                if (typeReference != null)
                {
                    ITypeReference generic = typeReference.GenericType;
                    if (null != generic)
                    {
                        // Only the generic definition is added; the type arguments of an instance
                        // are not visited here.
                        typeReference = generic;
                    }
                    list.Add(typeReference);
                }

                IArrayType array = type as IArrayType;
                if (array != null)
                {
                    // Each recursion unwraps one layer and stops at a named type or at a type none
                    // of the tests match.
                    list.AddRange(CollectTypeReferences(array.ElementType));
                }

                IPointerType pointer = type as IPointerType;
                if (pointer != null)
                {
                    list.AddRange(CollectTypeReferences(pointer.ElementType));
                }

                IReferenceType reference = type as IReferenceType;
                if (reference != null)
                {
                    list.AddRange(CollectTypeReferences(reference.ElementType));
                }

                IOptionalModifier optionalModifier = type as IOptionalModifier;
                if (optionalModifier != null)
                {
                    list.AddRange(CollectTypeReferences(optionalModifier.ElementType));
                    list.AddRange(CollectTypeReferences(optionalModifier.Modifier));
                }

                IRequiredModifier requiredModifier = type as IRequiredModifier;
                if (requiredModifier != null)
                {
                    list.AddRange(CollectTypeReferences(requiredModifier.ElementType));
                    list.AddRange(CollectTypeReferences(requiredModifier.Modifier));
                }

                IFunctionPointer functionPointer = type as IFunctionPointer;
                if (functionPointer != null)
                {
                    list.AddRange(CollectTypeReferences(functionPointer.ReturnType.Type));
                    for (int i = 0; i < functionPointer.Parameters.Count; i++)
                    {
                        list.AddRange(CollectTypeReferences(functionPointer.Parameters[i].ParameterType));
                    }
                }
                return list;
            }
        }

        #endregion

        #region ReferenceMatcher

        /// <summary>
        /// Decides whether a referenced item belongs to the analyzed item. Member references are
        /// judged by their declaring type and nested types by their enclosing type, and then the
        /// chosen overload compares against the assembly, namespace, type or method.
        /// </summary>
        sealed class ReferenceMatcher
        {
            private ReferenceMatcher()
            {
            }

            /// <summary>
            /// A member counts as inside when its declaring type is inside, and a nested type is
            /// judged by the type that contains it. A top-level type is compared through the
            /// assembly reference that NameFormatter derives for it.
            /// </summary>
            public static bool Contains(IAssemblyReference assemblyReference, object usage)
            {
                IMemberReference memberReference = usage as IMemberReference; 
                if (memberReference != null)
                {
                    ITypeReference typeReference = memberReference.DeclaringType as ITypeReference;
                    // A member whose declaring type is not an ITypeReference is treated as
                    // outside.
                    return (typeReference != null && Contains(assemblyReference, (object)typeReference));
                }
                ITypeReference reference = usage as ITypeReference;
                if (reference != null)
                {
                    ITypeReference owner = reference.Owner as ITypeReference;
                    if (owner != null)
                    {
                        return Contains(assemblyReference, (object)owner);
                    }
                    return assemblyReference.Equals(NameFormatter.GetAssemblyReference(reference));
                }
                return false;
            }

            /// <summary>
            /// A method contains only references equal to itself, so everything it uses counts as
            /// outside it.
            /// </summary>
            public static bool Contains(IMethodReference methodReference, object usage)
            {
                IMethodReference method = usage as IMethodReference;
                return (method != null && (methodReference.Equals(method)));
            }

            /// <summary>
            /// Matches by namespace name first, then scans the namespace's types for one equal to
            /// the reference, so the cost grows with the number of types in the namespace.
            /// </summary>
            public static bool Contains(INamespace namespaceReference, object usage)
            {
                IMemberReference memberReference = usage as IMemberReference;
                if (memberReference != null)
                {
                    ITypeReference typeReference = memberReference.DeclaringType as ITypeReference;
                    return (typeReference != null && Contains(namespaceReference, (object)typeReference));
                }
                ITypeReference reference = usage as ITypeReference;
                if (reference != null)
                {
                    ITypeReference owner = reference.Owner as ITypeReference;
                    if (owner != null)
                    {
                        return Contains(namespaceReference, (object)owner);
                    }
                    else if (reference.Namespace == namespaceReference.Name)
                    {
                        foreach (ITypeDeclaration type in namespaceReference.Types)
                        {
                            if (reference.Equals(type))
                            {
                                return true;
                            }
                        }
                    }
                }
                return false;
            }

            /// <summary>
            /// A type contains itself, its members, and any type nested in it at any depth, found
            /// by following Owner upward.
            /// </summary>
            public static bool Contains(ITypeReference typeReference, object usage)
            {
                IMemberReference memberReference = usage as IMemberReference;
                if (memberReference != null)
                {
                    ITypeReference dt = memberReference.DeclaringType as ITypeReference;
                    return (dt != null && (Contains(typeReference, (object)dt)));
                }
                ITypeReference reference = usage as ITypeReference;
                if (reference != null)
                {
                    if (typeReference.Equals(reference))
                    {
                        return true;
                    }
                    ITypeReference owner = reference.Owner as ITypeReference;
                    if (owner != null)
                    {
                        return Contains(typeReference, (object)owner);
                    }
                }
                return false;
            }

            /// <summary>
            /// Chooses the overload from the owner's runtime kind, testing assembly, module,
            /// namespace, type and method in that order and using the first match. A module is
            /// widened to its whole assembly, so references between modules of one assembly count
            /// as internal. An owner of none of these kinds gives false, so every new item is
            /// reported as a dependency.
            /// </summary>
            public static bool Contains(object owner, object usage)
            {
                IAssembly assembly = owner as IAssembly;
                if (assembly != null)
                {
                    return Contains((IAssemblyReference)assembly, usage);
                }

                IModule module = owner as IModule;
                if (module != null)
                {
                    return Contains((IAssemblyReference)module.Assembly, usage);
                }

                INamespace inamespace = owner as INamespace;
                if (inamespace != null)
                {
                    return Contains(inamespace, usage);
                }

                ITypeReference type = owner as ITypeReference;
                if (type != null)
                {
                    return Contains(type, usage);
                }

                IMethodReference method = owner as IMethodReference;
                if (method != null)
                {
                    return Contains(method, usage);
                }
                return false;
            }
        }

        #endregion
    }
}
