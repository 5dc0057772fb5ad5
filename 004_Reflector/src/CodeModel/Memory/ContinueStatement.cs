/*
 * Represents a continue statement with no state: any IContinueStatement counts as equal, the hash
 * is always 0, and the text is "continue" followed by a line break.
 */
using System;
using System.IO;

namespace Reflector.CodeModel.Memory
{
	public class ContinueStatement : Statement, IContinueStatement
	{
		public override bool Equals(object obj)
		{
			return (ReferenceEquals(this, obj) || (obj is IContinueStatement));
		}

		public override int GetHashCode()
		{
			return 0;
		}

		public override string ToString()
		{
			using (StringWriter writer = new StringWriter())
			{
				writer.Write("continue");
				writer.WriteLine();
				return writer.ToString();
			}
		}
	}
}
