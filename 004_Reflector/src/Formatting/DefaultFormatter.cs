using System;
using System.Globalization;
using System.IO;
using Reflector.CodeModel;

namespace Reflector.Formatting
{
	/// <summary>
	/// Plain-text formatter: every kind of text is written as is, one indent step is four spaces,
	/// and ToString returns what was written.
	/// </summary>
	internal class DefaultFormatter : IFormatter
	{
		private StringWriter writer = new StringWriter(CultureInfo.InvariantCulture);
		private int indentLevel;
		private bool indentPending;

		public override string ToString()
		{
			return this.writer.ToString();
		}

		private void ApplyIndent()
		{
			if (this.indentPending)
			{
				this.writer.Write(new string(' ', this.indentLevel * 4));
				this.indentPending = false;
			}
		}

		public void Write(string value)
		{
			this.ApplyIndent();
			this.writer.Write(value);
		}

		public void WriteComment(string value)
		{
			this.Write(value);
		}

		public void WriteDeclaration(string value)
		{
			this.Write(value);
		}

		public void WriteDeclaration(string value, object target)
		{
			this.Write(value);
		}

		public void WriteIndent()
		{
			this.indentLevel++;
		}

		public void WriteKeyword(string value)
		{
			this.Write(value);
		}

		public void WriteLine()
		{
			this.writer.WriteLine();
			// Indentation waits for text, so empty lines carry no trailing spaces.
			this.indentPending = true;
		}

		public void WriteLiteral(string value)
		{
			this.Write(value);
		}

		public void WriteOutdent()
		{
			this.indentLevel--;
		}

		/// <summary>
		/// Properties are not part of the text.
		/// </summary>
		public void WriteProperty(string name, string value)
		{
		}

		public void WriteReference(string value, string description, object target)
		{
			this.Write(value);
		}
	}
}
