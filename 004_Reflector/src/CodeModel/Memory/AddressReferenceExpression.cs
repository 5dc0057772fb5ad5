/*
 * Models an expression that dereferences an address, printed as *(inner). It equals any
 * IAddressReferenceExpression whose inner expression is equal.
 */
using System;
using Reflector;
using Reflector.CodeModel;

namespace Reflector.CodeModel.Memory
{
	public class AddressReferenceExpression : Expression, IAddressReferenceExpression
	{
		private IExpression expression;

		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}
			
			IAddressReferenceExpression reference = obj as IAddressReferenceExpression;
			return reference != null && this.Expression.Equals(reference.Expression);
		}

		public override int GetHashCode()
		{
			return this.Expression.GetHashCode();
		}

		public override string ToString()
		{
			return "*(" + this.Expression.ToString() + ")";
		}

		public IExpression Expression
		{
			get
			{
				return this.expression;
			}
			set
			{
				if (!object.ReferenceEquals(this.expression, value))
				{
					this.expression = value;
				}
			}
		}

		public override int StartIlOffset
		{
			get
			{
				// A negative offset means unknown. In that case the node's own base offset is used
				// instead of the inner one. Expression must be set, or this throws, as do Equals,
				// GetHashCode and ToString.
				int offset = this.expression.StartIlOffset;
				if (offset >= 0)
				{
					return offset;
				}
				return base.StartIlOffset;
			}
		}
	}
}
