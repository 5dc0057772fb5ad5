/*
 * Wraps a parameter reference as an expression: equality, hashing and text all defer to that
 * parameter, and the text is just its name.
 */
using System;

using Reflector;
using Reflector.CodeModel;

namespace Reflector.CodeModel.Memory
{
	public class ArgumentReferenceExpression : Expression, IArgumentReferenceExpression
	{
		private IParameterReference parameter;
		
		/// <summary>
		/// Parameter must be set before comparing or hashing.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (this == obj) return true;
			IArgumentReferenceExpression item = obj as IArgumentReferenceExpression;
			return item != null && this.Parameter.Equals(item.Parameter);
		}
		
		public override int GetHashCode()
		{
			return this.Parameter.GetHashCode();
		}
		
		public override string ToString()
		{
			return this.Parameter.Name;
		}

		public IParameterReference Parameter
		{
			get { return this.parameter; }
			set { this.parameter = value; }
		}
	}
}
