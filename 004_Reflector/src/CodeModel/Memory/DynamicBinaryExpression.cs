/*
 * In-memory node for a dynamic binary expression: a left operand, an operator, a right operand and
 * a settable array of compile-time type positions. It also keeps a list of elided offsets that
 * other nodes can copy in. Equality and hashing work from the operator and both operands. ToString
 * renders a parenthesised infix form. StartIlOffset is derived from the operands and falls back to
 * the base value.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;

namespace Reflector.CodeModel.Memory
{
	public class DynamicBinaryExpression : Expression, IDynamicBinaryExpression, IElidedOffsetInfo
	{
		private int[] compileTimeTypePositions;
		private IExpression left;
		private IExpression right;
		private BinaryOperator @operator;
		private ArrayList list = null;
		
		/// <summary>
		/// The list is created on the first call, so a node with no elided offsets keeps no list.
		/// </summary>
		public void AddElidedOffset(int offset)
		{
			if (this.list == null)
			{
				this.list = new ArrayList();
			}
			this.list.Add(offset);
		}

		/// <summary>
		/// A null source is ignored; otherwise each of its offsets is appended in order, and
		/// duplicates are kept.
		/// </summary>
		public void CopyElidedOffsets(IElidedOffsetInfo from)
		{
			if (from != null)
			{
				foreach (int offset in from.GetElidedOffsets())
				{
					this.AddElidedOffset(offset);
				}
			}
		}
		
		/// <summary>
		/// Matches any IDynamicBinaryExpression, not only this class, comparing the operator first
		/// and then each operand through its own Equals.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (this == obj)
			{
				return true;
			}

			IDynamicBinaryExpression other = obj as IDynamicBinaryExpression;
			if (other != null)
			{
				if (!this.Operator.Equals(other.Operator))
				{
					return false;
				}
				if (!this.Left.Equals(other.Left))
				{
					return false;
				}
				if (!this.Right.Equals(other.Right))
				{
					return false;
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Returns a new empty array when nothing was added; otherwise ToArray unboxes the stored
		/// offsets into an int array.
		/// </summary>
		public int[] GetElidedOffsets()
		{
			if (this.list == null)
			{
				return new int[]{};
			}
			return (int[]) this.list.ToArray(typeof(int));
		}
		
		/// <summary>
		/// Hashes only the operator, which stays consistent with Equals because nodes that are
		/// equal always share an operator.
		/// </summary>
		public override int GetHashCode()
		{
			return this.Operator.GetHashCode();
		}
		
		/// <summary>
		/// Produces text such as "(a + b)", with each operand rendered by its own ToString, so
		/// nested nodes gain their own parentheses.
		/// </summary>
		public override string ToString()
		{
			string result = null;
			using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture))
			{
                writer.Write("(");

                writer.Write(this.Left.ToString());
                writer.Write(" ");
				switch (this.Operator)
				{
					case BinaryOperator.Add:
						writer.Write("+");
						break;
					case BinaryOperator.Subtract:
						writer.Write("-");
						break;
					case BinaryOperator.Multiply:
						writer.Write("*");
						break;
					case BinaryOperator.Divide:
						writer.Write("/");
						break;
					case BinaryOperator.Modulus:
						writer.Write("%");
						break;
					case BinaryOperator.ShiftLeft:
						writer.Write("<<");
						break;
					case BinaryOperator.ShiftRight:
						writer.Write(">>");
						break;
					// Identity and value comparisons print the same symbol, so both render as
					// "==".
					case BinaryOperator.IdentityEquality:
					case BinaryOperator.ValueEquality:
						writer.Write("==");
						break;
					case BinaryOperator.IdentityInequality:
					case BinaryOperator.ValueInequality:
						writer.Write("!=");
						break;
					case BinaryOperator.BitwiseOr:
						writer.Write("|");
						break;
					case BinaryOperator.BitwiseAnd:
						writer.Write("&");
						break;
					case BinaryOperator.BitwiseExclusiveOr:
						writer.Write("^");
						break;
					case BinaryOperator.BooleanOr:
						writer.Write("||");
						break;
					case BinaryOperator.BooleanAnd:
						writer.Write("&&");
						break;
					case BinaryOperator.LessThan:
						writer.Write("<");
						break;
					case BinaryOperator.LessThanOrEqual:
						writer.Write("<=");
						break;
					case BinaryOperator.GreaterThan:
						writer.Write(">");
						break;
					case BinaryOperator.GreaterThanOrEqual:
						writer.Write(">=");
						break;
					// Operators without a listed symbol fall back to the enum member's name.
					default:
						writer.Write(this.Operator.ToString());
						break;
				}
                writer.Write(" ");
                writer.Write(this.Right.ToString());
				
				writer.Write(")");
				result = writer.ToString();
			}
			return result;
		}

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
        
		public IExpression Left
		{
			get
			{
				return this.left;
			}
			set
			{
				if (this.left != value)
				{
					this.left = value;
				}
			}
		}
		public BinaryOperator Operator
		{
			get
			{
				return this.@operator;
			}
			set
			{
				if (this.@operator != value)
				{
					this.@operator = value;
				}
			}
		}
		public IExpression Right
		{
			get
			{
				return this.right;
			}
			set
			{
				if (this.right != value)
				{
					this.right = value;
				}
			}
		}
		/// <summary>
		/// Takes the smaller operand offset when it is non-negative, otherwise the first
		/// non-negative operand offset, otherwise the base value; for example, a left offset of -1
		/// and a right offset of 5 give a minimum of -1, so 5 is returned.
		/// </summary>
		public override int StartIlOffset
		{
			get
			{
				int leftOffset = this.left.StartIlOffset;
				int rightOffset = this.right.StartIlOffset;

				int result = Math.Min(leftOffset, rightOffset);
				if (result >= 0)
				{
					return result;
				}

				if (leftOffset >= 0)
				{
					return leftOffset;
				}
				
				if (rightOffset >= 0)
				{
					return rightOffset;
				}

				return base.StartIlOffset;
			}
		}
	}
}
