/*
 * Renders formatter output as plain text in a read-only, non-wrapping text box. Every write goes
 * into a string buffer, with indentation added lazily at the start of each line. Flush copies the
 * buffered text, reformatted, into the box. Comment, keyword, literal, declaration and reference
 * writes all become the same plain write. Reset must come before a new rendering, since writes
 * only append.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Reflector.CodeModel;
using Reflector.Common;

namespace Reflector.Documentation
{
	internal class PlainTextView : Control, IFontFormatter, IFormatter
	{
		private ItemSelectionEventHandler progressHandler;
		private TextBox textBox;
		private bool bold;
		private bool indentPending;
		private int fontSize;
		private int indentLevel;
		private StringWriter writer = new StringWriter(CultureInfo.InvariantCulture);
		private string indentText = string.Empty;
		private ArrayList properties = new ArrayList();

		public PlainTextView()
		{
			base.Dock = DockStyle.Fill;
			base.TabStop = false;
			this.textBox = new TextBox();
			this.textBox.TabStop = true;
			this.textBox.Dock = DockStyle.Fill;
			this.textBox.Multiline = true;
			this.textBox.WordWrap = false;
			this.textBox.ReadOnly = true;
			this.textBox.BorderStyle = BorderStyle.None;
			this.textBox.BackColor = Color.FromArgb(255, 255, 225);
			base.Controls.Add(this.textBox);
		}

		public void Flush()
		{
			this.textBox.Font = this.Font;
			this.textBox.Text = this.ToString();
		}

		private void WriteColored(string text, int color)
		{
			this.ApplyIndent();
			this.writer.Write(text);
		}

		/// <summary>
		/// Indentation is emitted once per line, on the first write after WriteLine, so empty lines
		/// carry none. Because only the pending flag is checked, WriteIndent and WriteOutdent
		/// affect the next line that is written.
		/// </summary>
		private void ApplyIndent()
		{
			if (this.indentPending)
			{
				for (int i = 0; i < this.indentLevel; i++)
				{
					this.writer.Write(this.indentText);
				}
				this.indentPending = false;
			}
		}

		private void WriteBold(string text)
		{
			this.ApplyIndent();
			this.writer.Write(text);
		}

		public void Bind(string text, EventHandler handler)
		{
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		public void AddProgressHandler(ItemSelectionEventHandler handler)
		{
			this.progressHandler += handler;
		}

		public void SetBold(bool value)
		{
			this.bold = value;
		}

		/// <summary>
		/// The value sets the width of one indent unit. For example, 4 makes each indent level four
		/// spaces.
		/// </summary>
		public void SetFontSize(int value)
		{
			this.fontSize = value;
			this.indentText = new string(' ', value);
		}

		public void SetItalic(bool value)
		{
			this.textBox.TabStop = value;
		}

		public void Reset()
		{
			this.writer = new StringWriter(CultureInfo.InvariantCulture);
			this.indentPending = false;
			this.textBox.Text = string.Empty;
		}

		/// <summary>
		/// Prefixes the output with an empty line and each buffered line with four spaces. For
		/// example, the buffer "a\nb" becomes "\n    a\n    b\n".
		/// </summary>
		public override string ToString()
		{
			using (StringWriter result = new StringWriter(CultureInfo.InvariantCulture))
			{
				result.WriteLine();
				using (StringReader reader = new StringReader(this.writer.ToString()))
				{
					while (reader.Peek() != -1)
					{
						result.Write("    " + reader.ReadLine());
						result.WriteLine();
					}
				}
				return result.ToString();
			}
		}

		public void Write(string text)
		{
			this.ApplyIndent();
			this.writer.Write(text);
		}

		public void WriteComment(string text)
		{
			this.WriteColored(text, 0x808080);
		}

		public void WriteDeclaration(string text)
		{
			this.WriteBold(text);
		}

		public void WriteDeclaration(string text, object target)
		{
			this.WriteBold(text);
		}

		public void WriteIndent()
		{
			this.indentLevel++;
		}

		public void WriteKeyword(string text)
		{
			this.WriteColored(text, 0x000080);
		}

		/// <summary>
		/// Only marks indentation as pending; the indent itself is written by the next write on the
		/// new line.
		/// </summary>
		public void WriteLine()
		{
			this.writer.WriteLine();
			this.indentPending = true;
		}

		public void WriteLiteral(string text)
		{
			this.WriteColored(text, 0x800000);
		}

		public void WriteOutdent()
		{
			this.indentLevel--;
		}

		public void WriteProperty(string name, string value)
		{
			this.properties.Add(name + ": " + value);
		}

		public void WriteReference(string text, string toolTip, object reference)
		{
			this.ApplyIndent();
			this.writer.Write(text);
		}
	}
}
