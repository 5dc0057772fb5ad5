/*
 * Represents a query "where" clause holding a single filter expression. Equality and hashing defer
 * to that expression. ToString puts "where " in front of the expression's own text, so an
 * expression printing as E reads as "where E".
 */
using System;
using System.CodeDom.Compiler;
using System.Globalization;
using System.IO;

namespace Reflector.CodeModel.Memory
{
	public class WhereClause : IWhereClause
	{
		private IExpression expression;

		public override bool Equals(object obj)
		{
			if (this == obj)
				return true;
		
			IWhereClause wc = obj as IWhereClause;
			if (wc != null)
			{
				if (!this.Expression.Equals(wc.Expression)) return false;
				return true;
			}
			else
				return false;
		}

		public override int GetHashCode()
		{
			return this.Expression.GetHashCode();
		}

		public override string ToString()
		{
			using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture))
			{
				writer.Write("where ");
				writer.Write(this.Expression.ToString());
				return writer.ToString();
			}
		}

		public IExpression Expression
		{
			get { return expression; }
			set { this.expression = value; }
		}



	}
}
