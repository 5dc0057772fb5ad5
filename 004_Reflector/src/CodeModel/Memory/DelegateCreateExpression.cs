/*
 * Models creating a delegate from a target expression and a method. Equality requires the delegate
 * type, target and method to all be equal, while hashing uses the delegate type alone. The text
 * looks like "new EventHandler(obj.OnClick)".
 */
using System;
using System.Globalization;
using System.IO;

using Reflector;
using Reflector.CodeModel;

namespace Reflector.CodeModel.Memory
{
	public class DelegateCreateExpression : Expression, IDelegateCreateExpression
	{
		private ITypeReference delegateType;
		private IExpression target;
		private IMethodReference method;
		
		public override bool Equals(object obj)
		{
			if (this == obj) return true;
			IDelegateCreateExpression item = obj as IDelegateCreateExpression;
			if (item != null) 
			{
				if (!this.DelegateType.Equals(item.DelegateType)) return false;
				if (!this.Target.Equals(item.Target)) return false;
				if (!this.Method.Equals(item.Method)) return false;
				return true;
			}
			return false;
		}
		
		public override int GetHashCode()
		{
			return this.DelegateType.GetHashCode();
		}

		public override string ToString()
		{
			// Invariant culture keeps the writer's formatting independent of the current locale.
			using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture))
			{
				writer.Write("new");
				writer.Write(" ");
				writer.Write(this.DelegateType.ToString());
				writer.Write("(");
				writer.Write(this.Target.ToString());
				writer.Write(".");
				writer.Write(this.Method.Name);
				writer.Write(")");
				return writer.ToString();
			}
		}

		public ITypeReference DelegateType
		{
			get { return this.delegateType; }
			set { this.delegateType = value; }
		}
		
		public IMethodReference Method
		{
			get { return this.method; }
			set { this.method = value; }
		}
		
		/// <summary>
		/// Takes the target's starting IL offset when a target exists and that offset is zero or
		/// more; a null target or a negative offset, such as the fixed one from an anonymous
		/// method, falls back to the base offset.
		/// </summary>
		public override int StartIlOffset
		{
			get 
			{ 
				if (this.target != null)
				{
					int offset = this.target.StartIlOffset;
					if (offset >= 0)
					{
						return offset;
					}
				}
				return base.StartIlOffset; 
			}
		}

		public IExpression Target
		{
			get { return this.target; }
			set { this.target = value; }
		}
	}
}
