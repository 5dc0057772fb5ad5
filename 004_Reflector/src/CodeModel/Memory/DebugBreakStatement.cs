/*
 * Represents a debug-break statement whose only state is an IL offset, which is -1 until set.
 * Equality ignores that offset and treats every IDebugBreakStatement as equal, and the hash is
 * always 0.
 */
using System;
using System.IO;

namespace Reflector.CodeModel.Memory
{
	public class DebugBreakStatement : IDebugBreakStatement
	{
		private int ilOffset = -1;

		public override bool Equals(object obj)
		{
			return (ReferenceEquals(this, obj) || (obj is IDebugBreakStatement));
		}

		public override int GetHashCode()
		{
			return 0;
		}

		public override string ToString()
		{
			using (StringWriter writer = new StringWriter())
			{
				writer.Write("debug;");
				writer.WriteLine();
				return writer.ToString();
			}
		}

		public int IlOffset
		{
			get { return this.ilOffset; }
			set { this.ilOffset = value; }
		}

		public int StartIlOffset
		{
			get { return this.ilOffset; }
		}
	}
}
