/*
 * Represents a namespace by its name and a lazily created list of type declarations. Two
 * namespaces are equal when their names match and their types match pairwise in order; the hash
 * and ToString use the name alone.
 */
using System;

using Reflector.CodeModel;
using Reflector.CodeModel.Memory;

namespace Reflector.CodeModel.Memory
{
	public class Namespace : INamespace
	{
		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}
			INamespace namespace2 = obj as INamespace;
			if (namespace2 != null)
			{
				if (!this.Name.Equals(namespace2.Name))
				{
					return false;
				}
				// A count mismatch returns early, before the element loop; order matters, so the
				// same types listed in a different order are unequal.
				if (this.Types.Count != namespace2.Types.Count)
				{
					return false;
				}
				for (int i = 0; i < this.Types.Count; i++)
				{
					if (!this.Types[i].Equals(namespace2.Types[i]))
					{
						return false;
					}
				}
				return true;
			}
			return false;
		}
		
		public override int GetHashCode()
		{
			return this.Name.GetHashCode();
		}
		
		public override string ToString()
		{
			return this.name;
		}
		private string name;
		public string Name
		{
			get
			{
				return this.name;
			}
			set
			{
				if (this.name != value)
				{
					this.name = value;
				}
			}
		}
		private TypeDeclarationCollection types;
		public ITypeDeclarationCollection Types
		{
			get
			{
				if (this.types == null)
				{
					this.types = new TypeDeclarationCollection();
				}
				return this.types;
			}
		}
	}
}
