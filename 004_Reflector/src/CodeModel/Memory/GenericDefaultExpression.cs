/*
 * Models a default(T) expression for a generic argument; equality and hashing use only that
 * argument, which must be set before either runs or ToString is called.
 */
namespace Reflector.CodeModel.Memory
{
	using System;

	public class GenericDefaultExpression : Expression, IGenericDefaultExpression
	{
		#region Object Overrides

		public override bool Equals( object obj )
		{
			if ( ( object) this == obj )
			{
				return true;
			}

			IGenericDefaultExpression rhs = obj as IGenericDefaultExpression;
			if ( rhs != null )
			{
				return this.GenericArgument.Equals( rhs.GenericArgument );
			}

			return false;
		}

		public override int GetHashCode()
		{
			return this.GenericArgument.GetHashCode();
		}

		public override string ToString()
		{
			// With an argument whose text is T, this gives "default(T)".
			return "default(" + this.GenericArgument.ToString() + ")";
		}

		#endregion

		#region Properties

		public IGenericArgument GenericArgument
		{
			get { return this.genericArgument;}
			set { this.genericArgument = value;}
		}

		#endregion
		#region Class Variables

		private IGenericArgument genericArgument;

		#endregion
	}
}
