/*
 * Represents a yield break statement. Every instance compares equal to any
 * IMethodYieldBreakStatement, so GetHashCode returns the constant 0 to stay consistent with
 * Equals.
 */
namespace Reflector.Comparison
{
	using Reflector.CodeModel.Memory;
	using Reflector.CodeModel;
	using System;
	using System.IO;

	internal class MethodYieldBreakStatement : Statement, IMethodYieldBreakStatement
	{
		public override bool Equals(object obj)
		{
			return this == obj || obj is IMethodYieldBreakStatement;
		}

		public override int GetHashCode()
		{
			return 0;
		}

		public override string ToString()
		{
			using (StringWriter writer = new StringWriter())
			{
				writer.Write("yield break;");
				writer.WriteLine();
				return writer.ToString();
			}
		}
	}
}
