using System;
using System.Collections;
using System.Collections.Generic;

using Reflector.CodeModel;
using Reflector.Common;

namespace Reflector.Browser
{
	/// <summary>
	/// Maps each type to the visible types of all loaded assemblies that derive from it or
	/// implement it. Generic instances count as their generic definition.
	/// </summary>
	internal class TypeInheritanceMap
	{
		private Dictionary<ITypeDeclaration, ArrayList> derivedTypes = new Dictionary<ITypeDeclaration, ArrayList>();

		public TypeInheritanceMap(IAssemblyManager assemblyManager, IVisibilityConfiguration visibility)
		{
			foreach (IAssembly assembly in assemblyManager.Assemblies)
			{
				foreach (IModule module in assembly.Modules)
				{
					AddTypes(module.Types, visibility);
				}
			}
		}

		private void AddTypes(ITypeDeclarationCollection types, IVisibilityConfiguration visibility)
		{
			foreach (ITypeDeclaration type in types)
			{
				if (!NameFormatter.IsVisible(type, visibility))
				{
					continue;
				}
				if (type.BaseType != null)
				{
					AddDerivedType(type.BaseType, type);
				}
				foreach (ITypeReference interfaceType in type.Interfaces)
				{
					AddDerivedType(interfaceType, type);
				}
				AddTypes(type.NestedTypes, visibility);
			}
		}

		private void AddDerivedType(ITypeReference baseType, ITypeDeclaration derivedType)
		{
			ITypeReference definition = (baseType.GenericType != null) ? baseType.GenericType : baseType;
			ITypeDeclaration baseDeclaration = definition.Resolve();
			if (baseDeclaration == null)
			{
				return;
			}
			ArrayList list;
			if (!derivedTypes.TryGetValue(baseDeclaration, out list))
			{
				list = new ArrayList();
				derivedTypes.Add(baseDeclaration, list);
			}
			if (!list.Contains(derivedType))
			{
				list.Add(derivedType);
			}
		}

		/// <summary>
		/// The derived types sorted by name; an empty list when none derive from the type.
		/// </summary>
		public ICollection GetDerivedTypes(ITypeDeclaration type)
		{
			ArrayList list;
			if (!derivedTypes.TryGetValue(type, out list))
			{
				return new ArrayList(0);
			}
			list.Sort();
			return list;
		}
	}
}
