/*
 * Output sink that language writers call to emit code text. It has separate calls for plain text,
 * comments, keywords, literals, declarations, references and properties, plus line breaks and
 * indent and outdent.
 */
namespace Reflector.CodeModel
{
    public interface IFormatter
	{
        void Write(string value);

        void WriteComment(string value);

        void WriteDeclaration(string value);

        /// <summary>
        /// The overload with a target object lets a declaration be tied to the code model item it
        /// names.
        /// </summary>
        void WriteDeclaration(string value, object target);

        void WriteIndent();

        void WriteKeyword(string value);

        void WriteLine();

        void WriteLiteral(string value);

        void WriteOutdent();

        void WriteProperty(string name, string value);

        /// <summary>
        /// WriteReference takes display text, a description and the target object it points at.
        /// </summary>
        void WriteReference(string value, string description, object target);
    }
}
