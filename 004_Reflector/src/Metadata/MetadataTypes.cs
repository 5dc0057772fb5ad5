namespace Reflector.Metadata
{
	using System;
	using Reflector.CodeModel;
	using Reflector.CodeModel.Memory;
	using Reflector.Comparison;

	/// <summary>
	/// An array type read from a signature or a type name: one dimension per IArrayDimension
	/// given, none for a single-dimension zero-based array.
	/// </summary>
	internal sealed class ArrayType2 : ArrayType
	{
		public ArrayType2(IType elementType)
		{
			this.ElementType = elementType;
		}

		public ArrayType2(IType elementType, IArrayDimension[] dimensions) : this(elementType)
		{
			this.Dimensions.AddRange(dimensions);
		}
	}

	/// <summary>
	/// A function pointer type read from a signature (ELEMENT_TYPE_FNPTR).
	/// </summary>
	internal sealed class FunctionPointer : IFunctionPointer
	{
		private MethodCallingConvention callingConvention;
		private bool explicitThis;
		private bool hasThis;
		private IParameterDeclarationCollection parameters = new ParameterDeclarationCollection();
		private IMethodReturnType returnType;

		public MethodCallingConvention CallingConvention
		{
			get { return this.callingConvention; }
			set { this.callingConvention = value; }
		}

		public bool ExplicitThis
		{
			get { return this.explicitThis; }
			set { this.explicitThis = value; }
		}

		public bool HasThis
		{
			get { return this.hasThis; }
			set { this.hasThis = value; }
		}

		public IParameterDeclarationCollection Parameters
		{
			get { return this.parameters; }
		}

		public IMethodReturnType ReturnType
		{
			get { return this.returnType; }
			set { this.returnType = value; }
		}

		public int CompareTo(object obj)
		{
			return this.Equals(obj) ? 0 : -1;
		}

		public override bool Equals(object obj)
		{
			IType type = obj as IType;
			return ((type != null) && TypeEquivalence.AreTypesEquivalent(this, type));
		}

		public override int GetHashCode()
		{
			return this.parameters.Count;
		}
	}

	/// <summary>
	/// The "class" constraint of a generic parameter; all are equal.
	/// </summary>
	internal sealed class ReferenceTypeConstraint : IReferenceTypeConstraint
	{
		public int CompareTo(object obj)
		{
			return (obj is IReferenceTypeConstraint) ? 0 : -1;
		}

		public override bool Equals(object obj)
		{
			return (obj is IReferenceTypeConstraint);
		}

		public override int GetHashCode()
		{
			return 0;
		}
	}

	/// <summary>
	/// The "struct" constraint of a generic parameter; all are equal.
	/// </summary>
	internal sealed class ValueTypeConstraint : IValueTypeConstraint
	{
		public int CompareTo(object obj)
		{
			return (obj is IValueTypeConstraint) ? 0 : -1;
		}

		public override bool Equals(object obj)
		{
			return (obj is IValueTypeConstraint);
		}

		public override int GetHashCode()
		{
			return 0;
		}
	}
}
