/*
 * Models an assignment of Expression to Target; equality, hashing and text all dereference both,
 * so each must be set first.
 */
namespace Reflector.CodeModel.Memory
{
	using System;
	using System.IO;
	using System.Globalization;

	public class AssignExpression : Expression, IAssignExpression
	{
		#region IHasIlOffset Members

		public override int StartIlOffset
		{
			get
			{
				// Yields the smallest non-negative of the base, value and target offsets, or a
				// negative value if none is non-negative. With base -1, value 10 and target 4,
				// offset becomes 10 after the value check, and 4 is then returned.
				int offset = base.StartIlOffset;

				int expressionOffset = this.expression.StartIlOffset;
				if ( expressionOffset >= 0 )
				{
					if ( offset < 0 || expressionOffset < offset )
					{
						offset = expressionOffset;
					}
				}
				
				int targetOffset = this.target.StartIlOffset;
				if ( targetOffset < 0 || ( offset >= 0 && targetOffset >= offset ) )
					return offset;
				
				return targetOffset;
			}
		}

		#endregion
		#region IAssignExpression Members

		public IExpression Expression
		{
			get { return this.expression;}
			set { this.expression = value;}
		}

		public IExpression Target
		{
			get { return this.target;}
			set { this.target = value;}
		}

		#endregion

		#region Object Overrides

		public override bool Equals( object obj )
		{
			if ( ( object) this == obj )
			{
				return true;
			}

			IAssignExpression rhs = obj as IAssignExpression;
			return ( rhs != null ) && this.Target.Equals( rhs.Target ) && this.Expression.Equals( rhs.Expression );
		}

		/// <summary>
		/// Adding the two hashes keeps equal assignments on equal hash codes, since Equals compares
		/// both parts.
		/// </summary>
		public override int GetHashCode()
		{
			return this.Target.GetHashCode() + this.Expression.GetHashCode();
		}

		public override string ToString()
		{
			using ( StringWriter sw = new StringWriter( CultureInfo.InvariantCulture ) )
			{
				sw.Write( this.Target.ToString() );
				sw.Write( " = " );
				sw.Write( this.Expression.ToString() );

				return sw.ToString();
			}
		}

		#endregion

		#region Class Variables

		private IExpression target;
		private IExpression expression;

		#endregion
	}
}
