/*
 * Holds the text of a single comment as a settable string.
 */
namespace Reflector.CodeModel
{
    public interface IComment
    {
        string Text { get; set; }
    }
}
