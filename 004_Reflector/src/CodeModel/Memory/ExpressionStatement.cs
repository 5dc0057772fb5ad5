/*
 * Wraps an expression so it stands as a statement; equality and hashing look only at that
 * expression, and ToString ends it with a semicolon and a line break.
 */
namespace Reflector.CodeModel.Memory
{
	using System;
	using System.IO;

	public class ExpressionStatement : Statement, IExpressionStatement
	{
		#region IHasIlOffset Members

		public override int StartIlOffset
		{
			get
			{
				// Picks the smaller non-negative of the statement's own offset and the
				// expression's: base 8 with expression 3 gives 3, and base -1 with expression 3
				// also gives 3.
				int statementOffset = base.StartIlOffset;
				int expressionOffset = this.expression.StartIlOffset;
				if ( expressionOffset < 0 || ( statementOffset >= 0 && expressionOffset >= statementOffset ) )
					return statementOffset;

				return expressionOffset;
			}
		}

		#endregion
		#region IExpressionStatement Members

		public IExpression Expression
		{
			get { return this.expression;}
			set { this.expression = value;}
		}

		#endregion

		#region Object Overrides

		public override bool Equals( object obj )
		{
			if ( ( object) this == obj )
			{
				return true;
			}

			IExpressionStatement rhs = obj as IExpressionStatement;
			if ( rhs != null )
			{
				if ( !this.Expression.Equals( rhs.Expression ) )
				{
					return false;
				}

				return true;
			}

			return false;
		}

		public override int GetHashCode()
		{
			return this.Expression.GetHashCode();
		}

		public override string ToString()
		{
			// The writer is built without a culture argument, and WriteLine appends the
			// environment's newline after the semicolon.
			using ( StringWriter sw = new StringWriter() )
			{
				sw.Write( this.Expression.ToString() );
				sw.Write( ";" );
				sw.WriteLine();
				return sw.ToString();
			}
		}

		#endregion

		#region Class Variables

		private IExpression expression;

		#endregion
	}
}
