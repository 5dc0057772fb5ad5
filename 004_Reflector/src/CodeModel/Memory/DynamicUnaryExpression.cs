/*
 * Models a unary operation on one operand expression and keeps a lazily filled list of elided IL
 * offsets. Equality uses the operator and the operand. ToString wraps the result in parentheses
 * and places the operator before or after the operand. StartIlOffset prefers the operand's start.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;

using Reflector.CodeModel;
using Reflector.CodeModel.Memory;

namespace Reflector.CodeModel.Memory
{
	public class DynamicUnaryExpression : Expression, IDynamicUnaryExpression, IElidedOffsetInfo, IExpression, IHasIlOffset
	{
		public void AddElidedOffset(int offset)
		{
			// The list is created when the first offset is added; until then GetElidedOffsets
			// returns an empty array.
			if (this.elidedOffsets == null)
			{
				this.elidedOffsets = new ArrayList();
			}
			this.elidedOffsets.Add(offset);
		}
		
		public void CopyElidedOffsets(IElidedOffsetInfo from)
		{
			if (from != null)
			{
				// Appends rather than replaces, so offsets already recorded stay and duplicates
				// are kept.
				foreach (int offset in from.GetElidedOffsets())
				{
					this.AddElidedOffset(offset);
				}
			}
		}
		
		public override bool Equals(object obj)
		{
			if (ReferenceEquals(this, obj)) return true;
			IDynamicUnaryExpression expression = obj as IDynamicUnaryExpression;
			if (expression != null)
			{
				if (this.Operator != expression.Operator) return false;
				if (!this.Expression.Equals(expression.Expression)) return false;
				return true;
			}
			return false;
		}
		
		public int[] GetElidedOffsets()
		{
			// Converts the boxed ints in the ArrayList into a new int[] on each call, so changing
			// the result does not touch the stored list.
			if (this.elidedOffsets == null) return new int[0];
			return (int[]) this.elidedOffsets.ToArray(typeof(int));
		}
		
		public override int GetHashCode()
		{
			// Hashes only the operator, which matches Equals because equal expressions share an
			// operator.
			return this.Operator.GetHashCode();
		}
		
		public override string ToString()
		{
			using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture))
			{
				writer.Write("(");
				// Prefix operators are written before the operand, and PostIncrement and
				// PostDecrement after it; PostIncrement on x gives (x++). An operator not listed
				// here yields just ().
				switch (this.Operator)
				{
					case UnaryOperator.Negate:
						writer.Write("-");
						writer.Write(this.Expression.ToString());
						break;
					case UnaryOperator.BooleanNot:
						writer.Write("!");
						writer.Write(this.Expression.ToString());
						break;
					case UnaryOperator.BitwiseNot:
						writer.Write("~");
						writer.Write(this.Expression.ToString());
						break;
					case UnaryOperator.PreIncrement:
						writer.Write("++");
						writer.Write(this.Expression.ToString());
						break;
					case UnaryOperator.PreDecrement:
						writer.Write("--");
						writer.Write(this.Expression.ToString());
						break;
					case UnaryOperator.PostIncrement:
						writer.Write(this.Expression.ToString());
						writer.Write("++");
						break;
					case UnaryOperator.PostDecrement:
						writer.Write(this.Expression.ToString());
						writer.Write("--");
						break;
				}
				writer.Write(")");
				return writer.ToString();
			}
		}
		
		private int[] compileTimeTypePositions;
		public int[] CompileTimeTypePositions
		{
			get
			{
				return this.compileTimeTypePositions;
			}
			set
			{
				this.compileTimeTypePositions = value;
			}
		}
		
		private IExpression expression;
		public IExpression Expression
		{
			get
			{
				return this.expression;
			}
			set
			{
				this.expression = value;
			}
		}
		
		private UnaryOperator unaryOperator;
		public UnaryOperator Operator
		{
			get
			{
				return this.unaryOperator;
			}
			set
			{
				this.unaryOperator = value;
			}
		}
		
		public override int StartIlOffset
		{
			get
			{
				// Reads the operand's offset directly, so an operand must be set; a negative
				// offset means unknown and falls back to the base.
				int offset = this.expression.StartIlOffset;
				if (offset >= 0) return offset;
				return base.StartIlOffset;
			}
		}
		
		/// <summary>
		/// Boxed int offsets, null until AddElidedOffset first runs.
		/// </summary>
		private ArrayList elidedOffsets;
	}
}
