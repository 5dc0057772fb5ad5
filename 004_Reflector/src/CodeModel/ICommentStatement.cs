/*
 * Wraps a comment object as a statement so it can sit among other statements.
 */
namespace Reflector.CodeModel
{
    public interface ICommentStatement : IStatement, IHasIlOffset
    {
        IComment Comment { get; set; }
    }
}
