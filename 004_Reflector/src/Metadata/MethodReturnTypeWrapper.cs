/*
 * Describes a method's return type along with its custom attributes. It holds either a ready IType
 * or the MethodReference2 whose signature still has to be resolved. When a method is held, reading
 * Type first triggers signature resolution and reading Attributes first triggers attribute
 * loading. Setting Type stores a plain type, so later reads skip that work.
 */
namespace Reflector.Metadata
{
	using Reflector.CodeModel;
	using System;

	internal class MethodReturnTypeWrapper : IMethodReturnType, ICustomAttributeProvider
	{
		private ICustomAttribute[] customAttributes;
		private object type;

		internal MethodReturnTypeWrapper(IType type)
		{
			this.type = type;
		}

		internal MethodReturnTypeWrapper(MethodReference2 method)
		{
			this.type = method;
		}

		/// <summary>
		/// Appends one attribute by copying into an array one slot longer, keeping the order of
		/// addition.
		/// </summary>
		internal void AddCustomAttribute(ICustomAttribute customAttribute)
		{
			if (this.customAttributes == null)
			{
				this.customAttributes = new ICustomAttribute[]{customAttribute};
				return;
			}

			ICustomAttribute[] tempArray = this.customAttributes;
			this.customAttributes = new ICustomAttribute[tempArray.Length + 1];
			tempArray.CopyTo(this.customAttributes, 0);
			this.customAttributes[tempArray.Length] = customAttribute;
		}

		public override string ToString()
		{
			return this.type.ToString();
		}

		public ICustomAttributeCollection Attributes
		{
			get
			{
				MethodReference2 method = this.type as MethodReference2;
				if (method != null)
				{
					method.GetMetadata().LoadMemberAttributes();
				}

				if (this.customAttributes == null)
				{
					return CustomAttributeCollection2.CreateEmpty();
				}

				return new CustomAttributeCollection2(this.customAttributes);
			}
		}

		public IType Type
		{
			get
			{
				MethodReference2 method = this.type as MethodReference2;
				if (method != null)
				{
					method.ResolveSignatureTypes();
				}

				return (IType) this.type;
			}

			set{this.type = value;}
		}
	}
}
