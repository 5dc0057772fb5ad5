/*
 * Builds an HTML fragment: each Write call passes through WriteText, which adds any pending
 * indentation, HTML-encodes the text and wraps it in a span or bold tag, and ToString encloses the
 * result in pre so spaces and line breaks show as written.
 */
using System.Text;
using System.Web;
using Reflector.CodeModel;

namespace Reflector.NS060
{
    /// <summary>
    /// Formatter that writes HTML: keywords blue, comments green, literals dark red, declarations
    /// bold, references with their description as a tooltip; one indent step is four spaces.
    /// ToString returns the HTML fragment.
    /// </summary>
    internal class HtmlFormatter : IFormatter
    {
        private StringBuilder body = new StringBuilder();
        private int indentLevel;
        private bool indentPending;

        public override string ToString()
        {
            return "<pre>" + this.body.ToString() + "</pre>";
        }

        private void WriteText(string value, string start, string end)
        {
            if (this.indentPending)
            {
                // The spaces for the current level go in at the first write after WriteLine, so
                // WriteIndent and WriteOutdent take effect on the next line; a level below zero
                // makes this throw.
                this.body.Append(new string(' ', this.indentLevel * 4));
                this.indentPending = false;
            }
            // Encoding turns characters such as < and & into entities, so List<int> shows as text
            // instead of being read as a tag.
            this.body.Append(start).Append(HttpUtility.HtmlEncode(value)).Append(end);
        }

        public void Write(string value)
        {
            this.WriteText(value, string.Empty, string.Empty);
        }

        public void WriteComment(string value)
        {
            this.WriteText(value, "<span style=\"color:green\">", "</span>");
        }

        public void WriteDeclaration(string value)
        {
            this.WriteText(value, "<b>", "</b>");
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
            this.WriteText(value, "<span style=\"color:blue\">", "</span>");
        }

        public void WriteLine()
        {
            this.body.Append("\r\n");
            this.indentPending = true;
        }

        public void WriteLiteral(string value)
        {
            this.WriteText(value, "<span style=\"color:maroon\">", "</span>");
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
            // The description is attribute-encoded because it sits inside the quoted title; target
            // is not used, so no link is written.
            this.WriteText(value, "<span title=\"" + HttpUtility.HtmlAttributeEncode(description) + "\">", "</span>");
        }
    }
}
