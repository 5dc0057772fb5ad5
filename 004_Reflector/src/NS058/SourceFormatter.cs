/*
 * Builds RTF text: each Write call passes through WriteText, which adds any pending indentation,
 * escapes the text and wraps it in a colour or bold group, and ToString puts around it the header
 * whose colour table the \cf numbers index.
 */
using System.Globalization;
using System.Text;
using Reflector.CodeModel;

namespace Reflector.NS058
{
    /// <summary>
    /// Formatter that writes Rich Text: keywords blue, comments green, literals dark red,
    /// declarations bold; one indent step is four spaces. ToString returns the RTF document.
    /// </summary>
    internal class SourceFormatter : IFormatter
    {
        private StringBuilder body = new StringBuilder();
        private int indentLevel;
        private bool indentPending;

        public override string ToString()
        {
            // The empty first colour-table entry is index 0, so \cf1 is blue, \cf2 green and \cf3
            // dark red.
            return @"{\rtf1\ansi\deff0{\fonttbl{\f0\fmodern Courier New;}}{\colortbl;\red0\green0\blue255;\red0\green128\blue0;\red128\green0\blue0;}\f0 " + this.body.ToString() + "}";
        }

        private void WriteText(string value, string start, string end)
        {
            // Indent changes apply from the next line, because the spaces, four per level, are
            // added only at the first write after WriteLine; more outdents than indents make the
            // count negative and this throws.
            if (this.indentPending)
            {
                this.body.Append(new string(' ', this.indentLevel * 4));
                this.indentPending = false;
            }
            this.body.Append(start);
            foreach (char c in value)
            {
                if ((c == '\\') || (c == '{') || (c == '}'))
                    this.body.Append('\\').Append(c);
                else if (c > 127)
                    this.body.Append(@"\u").Append(((int)(short)c).ToString(CultureInfo.InvariantCulture)).Append('?');
                else
                    this.body.Append(c);
            }
            this.body.Append(end);
        }

        public void Write(string value)
        {
            this.WriteText(value, string.Empty, string.Empty);
        }

        public void WriteComment(string value)
        {
            this.WriteText(value, @"{\cf2 ", "}");
        }

        public void WriteDeclaration(string value)
        {
            this.WriteText(value, @"{\b ", "}");
        }

        public void WriteDeclaration(string value, object target)
        {
            this.WriteDeclaration(value);
        }

        public void WriteIndent()
        {
            this.indentLevel++;
        }

        public void WriteKeyword(string value)
        {
            this.WriteText(value, @"{\cf1 ", "}");
        }

        public void WriteLine()
        {
            // \par ends the paragraph; the CR LF only breaks the line in the RTF source.
            this.body.Append("\\par\r\n");
            this.indentPending = true;
        }

        public void WriteLiteral(string value)
        {
            this.WriteText(value, @"{\cf3 ", "}");
        }

        public void WriteOutdent()
        {
            this.indentLevel--;
        }

        public void WriteProperty(string name, string value)
        {
        }

        public void WriteReference(string value, string description, object target)
        {
            this.Write(value);
        }
    }
}
