/*
 * Models a fixed statement made of a declared variable, the expression it is set to and a body
 * block. Equals, GetHashCode and ToString dereference all three, so each must be set before use,
 * and two statements are equal only when all three parts are.
 */
namespace Reflector.CodeModel.Memory
{
	using System;
	using System.IO;
	using System.Globalization;

	public class FixedStatement : Statement, IFixedStatement
	{
		#region IHasIlOffset Members

		public override int StartIlOffset
		{
			get
			{
				// A non-negative expression offset is returned even if the statement's own offset
				// is lower, so base 2 with expression 9 gives 9. Only a negative expression offset
				// falls back to the base.
				int offset = this.expression.StartIlOffset;
				if ( offset >= 0 ) return offset;

				return base.StartIlOffset;
			}
		}

		#endregion
		#region IVariableDeclarationStatement Members

		public IVariableDeclaration Variable
		{
			get { return this.variable;}
			set 
			{
				if ( this.variable != value )
				{
					this.variable = value;
				}
			}
		}

		#endregion
		#region IFixedStatement Members

		public IBlockStatement Body
		{
			get { return this.body;}
			set 
			{
				if ( this.body != value )
				{
					this.body = value;
				}
			}
		}

		public IExpression Expression
		{
			get { return this.expression;}
			set 
			{
				if ( this.expression != value )
				{
					this.expression = value;
				}
			}
		}
		#endregion

		#region Object Overrides

		public override bool Equals( object obj )
		{
			if ( ( object) this == obj )
			{
				return true;
			}

			IFixedStatement rhs = obj as IFixedStatement;
			if ( rhs != null )
			{
				if ( !this.Variable.Equals( rhs.Variable ) )
				{
					return false;
				}

				if ( !this.Expression.Equals( rhs.Expression ) )
				{
					return false;
				}

				if ( !this.Body.Equals( rhs.Body ) )
				{
					return false;
				}

				return true;
			}

			return false;
		}

		public override int GetHashCode()
		{
			return this.Variable.GetHashCode() + this.Expression.GetHashCode() + this.Body.GetHashCode();
		}

		public override string ToString()
		{
			using ( StringWriter sw = new StringWriter( CultureInfo.InvariantCulture ) )
			{
				// Produces the header line "fixed (variable = expression)", then the body's text,
				// each followed by a newline.
				sw.Write( "fixed (" );
				sw.Write( this.Variable.ToString() );
				sw.Write( " = " );
				sw.Write( this.Expression.ToString() );
				sw.Write( ")" );
				sw.WriteLine();
				sw.Write( this.Body.ToString() );
				sw.WriteLine();

				return sw.ToString();
			}
		}

		#endregion
		#region Class Variables

		private IVariableDeclaration variable;
		private IExpression expression;
		private IBlockStatement body;

		#endregion
	}
}
