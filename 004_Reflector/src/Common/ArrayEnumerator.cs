/*
 * Enumerates type declarations from assemblies, modules or a given list, with each type followed
 * depth-first by its nested types, and reports progress as a percentage. The assembly and module
 * constructors flatten into a module array, and MoveNext loads one module's types at a time into
 * the types list. The type-declaration constructor stores the list directly behind a single null
 * module. Reset tells the two setups apart by that marker, and GetCount derives progress from the
 * module and type indexes.
 */
using System;
using System.Collections;
using Reflector;
using Reflector.CodeModel;
using Reflector.Common;

namespace Reflector.Common
{
	internal class ArrayEnumerator : IEnumerator, IItemCounter
	{
        /// <summary>
        /// Index of the module whose types are loaded; -1 before the first one is loaded.
        /// </summary>
        private int moduleIndex;
        private IModule[] modules;
        private int typeIndex;
        /// <summary>
        /// Flattened types of the current module, parents before their nested types; null until a
        /// module is loaded.
        /// </summary>
        private ArrayList types;

        public ArrayEnumerator(IAssembly[] assemblies)
		{
            ArrayList list = new ArrayList();
            foreach (IAssembly assembly in assemblies)
            {
                list.AddRange(assembly.Modules);
            }
            modules = new IModule[list.Count];
            list.CopyTo(modules);
            Reset();
        }

        public ArrayEnumerator(IModule[] modules)
		{
			this.modules = modules;
			Reset();
        }

        public ArrayEnumerator(ITypeDeclaration[] typeDeclarations)
        {
            // A single null module marks this setup, so Reset keeps the list, and MoveNext stops
            // once it is used up because there is no next module.
            modules = new IModule[] { null };
            types = new ArrayList();
            types.AddRange(typeDeclarations);
            Reset();
        }

        public int GetCount()
        {
            // Estimates from the current module's type count, e.g. 4 modules, moduleIndex 1, 10
            // types, typeIndex 4: (10*1+4)*100/40 = 35.
            if ((types != null) && (modules != null) && (modules.Length != 0))
            {
                if (types.Count == 0)
                {
                    // A module with no types counts as finished, e.g. moduleIndex 0 of 4 gives 25.
                    return (((moduleIndex + 1) * 100) / modules.Length);
                }
                int num = (types.Count * moduleIndex) + typeIndex;
                int num2 = types.Count * modules.Length;
                if (num2 != 0)
                {
                    return ((num * 100) / num2);
                }
            }
            return 100;
        }

        private ICollection GetNestedTypes(ITypeDeclaration typeDeclaration)
        {
            ArrayList list = new ArrayList(0);
            foreach (ITypeDeclaration declaration in typeDeclaration.NestedTypes)
            {
                list.Add(declaration);
                list.AddRange(GetNestedTypes(declaration));
            }
            return list;
        }

        public bool MoveNext()
        {
            // Skips null modules and modules with no types, because an empty list with typeIndex
            // -1 still meets the loop condition.
            while ((types == null) || ((typeIndex + 1) >= types.Count))
            {
                if ((moduleIndex + 1) >= modules.Length)
                {
                    return false;
                }
                moduleIndex++;
                IModule module = modules[moduleIndex];
                if (module == null)
                {
                    continue;
                }
                typeIndex = -1;
                types = new ArrayList(0);
                foreach (ITypeDeclaration declaration in module.Types)
                {
                    types.Add(declaration);
                    types.AddRange(GetNestedTypes(declaration));
                }
            }
            typeIndex++;
            return true;
        }

        public void Reset()
        {
            if (((modules != null) && (modules.Length == 1)) && (modules[0] == null))
            {
                moduleIndex = 0;
            }
            else
            {
                moduleIndex = -1;
                types = null;
            }
            typeIndex = -1;
        }

        public object Current
        {
            get
            {
                // Valid only after MoveNext returned true.
                return types[typeIndex];
            }
        }
    }
}
