/*
 * Groups type declarations into namespaces keyed by name in a sorted list, so enumeration yields
 * namespaces in key order. Each namespace entry is created on first access through the indexer.
 */
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Reflector;
using Reflector.CodeModel;
using Reflector.CodeModel.Memory;

namespace Reflector.Collections
{
	internal class TypeDeclarationGroups : INamespaceCollection
	{
		private SortedList _namespaces = new SortedList();

		public void AddTypeDeclaration(ITypeDeclaration type)
		{
			// Types whose owner is not a module are ignored and never reach a namespace group.
			if (type.Owner is IModule)
			{
				INamespace ns = this[type.Namespace];
				ns.Types.Add(type);
			}
		}

		public System.Collections.IEnumerator GetEnumerator()
		{
			return _namespaces.Values.GetEnumerator();
		}

		public int Count
		{
			get { return _namespaces.Count; }
		}

		public INamespace this[string name]
		{
			get
			{
				// A null namespace name maps to the empty-string key, so null and the global
				// namespace share one entry. A missing entry is added on read, so even a lookup
				// raises Count.
				if (name == null)
					name = string.Empty;

				Namespace ns = (Namespace)_namespaces[name];
				if (ns == null)
				{
					ns = new Namespace();
					ns.Name = name;
					_namespaces.Add(name, ns);
				}
				return ns;
			}
		}
	}
}
