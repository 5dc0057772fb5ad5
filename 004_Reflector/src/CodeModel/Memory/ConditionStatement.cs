/*
 * Represents an if statement with a condition expression, a then block and an optional else block.
 * Equality compares all three parts, hashing uses only the condition, and ToString prints the if
 * header, then the then block and, if it has any statements, the else block.
 */
using System;
using System.Globalization;
using System.IO;

using Reflector.CodeModel;
using Reflector.CodeModel.Memory;

namespace Reflector.CodeModel.Memory
{
	public class ConditionStatement : Statement, IConditionStatement
	{
		public override bool Equals(object obj)
		{
			if (ReferenceEquals(this, obj)) return true;
			IConditionStatement statement = obj as IConditionStatement;
			if (statement != null)
			{
				// Then is dereferenced without a null check, so both sides must have a Then.
				// A null Else compares equal only to another null Else.
				if (!this.Condition.Equals(statement.Condition)) return false;
				if (!this.Then.Equals(statement.Then)) return false;
				if (!object.Equals(this.Else, statement.Else)) return false;
				return true;
			}
			return false;
		}
		
		public override int GetHashCode()
		{
			// Only the condition is hashed, which stays consistent with Equals because equal
			// statements have equal conditions.
			return this.Condition.GetHashCode();
		}
		
		public override string ToString()
		{
			using (StringWriter stringWriter = new StringWriter(CultureInfo.InvariantCulture))
			{
				stringWriter.Write("if (");
				stringWriter.Write(this.Condition);
				stringWriter.Write(")");
				stringWriter.WriteLine();
				stringWriter.Write(this.Then);
				// An else block with zero statements is left out, so an empty else prints the same
				// as no else.
				if ((this.Else != null) && (this.Else.Statements.Count > 0))
				{
					stringWriter.Write("else");
					stringWriter.WriteLine();
					stringWriter.Write(this.Else);
				}
				return stringWriter.ToString();
			}
		}
		
		private IExpression condition;
		public IExpression Condition
		{
			get
			{
				return this.condition;
			}
			set
			{
				// The setters store the value only when it is a different reference, so assigning
				// the same object does nothing.
				if (!ReferenceEquals(this.condition, value))
				{
					this.condition = value;
				}
			}
		}
		
		private IBlockStatement elseBlock;
		public IBlockStatement Else
		{
			get
			{
				return this.elseBlock;
			}
			set
			{
				if (!ReferenceEquals(this.elseBlock, value))
				{
					this.elseBlock = value;
				}
			}
		}
		
		private IBlockStatement thenBlock;
		public IBlockStatement Then
		{
			get
			{
				return this.thenBlock;
			}
			set
			{
				if (!ReferenceEquals(this.thenBlock, value))
				{
					this.thenBlock = value;
				}
			}
		}
	}
}
