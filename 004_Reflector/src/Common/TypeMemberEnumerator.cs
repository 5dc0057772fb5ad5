/*
 * Turns assemblies, modules or a list of types into one ordered list of type declarations when the
 * enumerator is built, then walks that list lazily. Each MoveNext takes the next type, queues the
 * type and/or its members, and hands them out one at a time. The types and members flags decide
 * what a type contributes; with both flags off the enumeration yields nothing. GetCount reads the
 * same type index, so progress advances per type, not per member.
 */
namespace Reflector.Common
{
    using System;
    using System.Collections;
    using Reflector.CodeModel;

    /// <summary>
    /// Walks the types of some assemblies, modules or a list of types and, for each type, its
    /// fields, methods, properties and events. GetCount reports the share of types walked so
    /// far, from 0 to 100.
    /// </summary>
    internal class TypeMemberEnumerator : IEnumerator, IItemCounter
    {
        /// <summary>
        /// Filled only by the constructors. Nested types follow their parent, depth first.
        /// </summary>
        private ArrayList typeList = new ArrayList();
        private bool types;
        private bool members;
        private int typeIndex;
        /// <summary>
        /// Holds the items of the current type that have not yet been returned; MoveNext refills it
        /// only once it is empty.
        /// </summary>
        private ArrayList pending = new ArrayList();
        private object current;

        public TypeMemberEnumerator(IAssembly[] assemblies, bool types, bool members)
        {
            this.types = types;
            this.members = members;
            this.AddItems(assemblies);
        }

        /// <summary>
        /// Takes assemblies, modules or type declarations, and walks both types and members. A list
        /// of types is walked as given, without adding their nested types.
        /// </summary>
        public TypeMemberEnumerator(object items)
        {
            this.types = true;
            this.members = true;
            this.AddItems((IEnumerable) items);
        }

        private void AddItems(IEnumerable items)
        {
            foreach (object item in items)
            {
                // The three checks are not exclusive, so an item matching several interfaces is
                // added once for each match. An assembly is expanded through its modules, and each
                // module's types are added together with their nested types.
                IAssembly assembly = item as IAssembly;
                if (assembly != null)
                {
                    this.AddItems(assembly.Modules);
                }
                IModule module = item as IModule;
                if (module != null)
                {
                    this.AddTypes(module.Types);
                }
                if (item is ITypeDeclaration)
                {
                    this.typeList.Add(item);
                }
            }
        }

        private void AddTypes(ITypeDeclarationCollection typeDeclarations)
        {
            foreach (ITypeDeclaration typeDeclaration in typeDeclarations)
            {
                this.typeList.Add(typeDeclaration);
                this.AddTypes(typeDeclaration.NestedTypes);
            }
        }

        public object Current
        {
            get { return this.current; }
        }

        public bool MoveNext()
        {
            // This is a loop rather than an if because a type can contribute nothing, for example
            // when members are off and types are off, or when it has no members. In that case the
            // next type is tried.
            while (this.pending.Count == 0)
            {
                if (this.typeIndex >= this.typeList.Count)
                {
                    this.current = null;
                    return false;
                }
                ITypeDeclaration typeDeclaration = (ITypeDeclaration) this.typeList[this.typeIndex++];
                if (this.types)
                {
                    this.pending.Add(typeDeclaration);
                }
                if (this.members)
                {
                    this.pending.AddRange(typeDeclaration.Fields);
                    this.pending.AddRange(typeDeclaration.Methods);
                    this.pending.AddRange(typeDeclaration.Properties);
                    this.pending.AddRange(typeDeclaration.Events);
                }
            }
            this.current = this.pending[0];
            this.pending.RemoveAt(0);
            return true;
        }

        public void Reset()
        {
            this.typeIndex = 0;
            this.pending.Clear();
            this.current = null;
        }

        public int GetCount()
        {
            // An empty list reports 100 because there is nothing to walk. Example: after 3 of 7
            // types, 300 / 7 gives 42 with integer division.
            return (this.typeList.Count == 0) ? 100 : (this.typeIndex * 100 / this.typeList.Count);
        }
    }
}
