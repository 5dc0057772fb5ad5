/*
 * Wraps one constant value, compares literals by that value and prints it in source-like form.
 */
namespace Reflector.CodeModel.Memory
{
	using System;
	using System.Globalization;

	/// <summary>
	/// A constant: null, a string, a character, a boolean or a number.
	/// </summary>
	public class LiteralExpression : Expression, ILiteralExpression
	{
		public object Value { get; set; }

		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}
			ILiteralExpression other = obj as ILiteralExpression;
			// object.Equals compares boxed values by type as well, so a literal holding int 1 does
			// not equal one holding long 1.
			return (other != null) && object.Equals(this.Value, other.Value);
		}

		public override int GetHashCode()
		{
			return NodeHelper.Hash(this.Value);
		}

		public override string ToString()
		{
			if (this.Value == null)
			{
				return "null";
			}
			if (this.Value is string)
			{
				return "\"" + this.Value + "\"";
			}
			if (this.Value is char)
			{
				return "'" + this.Value + "'";
			}
			if (this.Value is bool)
			{
				// Prints lowercase "true" or "false" rather than the "True" or "False" that bool
				// gives by itself.
				return ((bool) this.Value) ? "true" : "false";
			}
			// Any other value, such as a number, is formatted with the invariant culture, so 1.5
			// prints as "1.5" whatever the current locale.
			return Convert.ToString(this.Value, CultureInfo.InvariantCulture);
		}
	}
}
