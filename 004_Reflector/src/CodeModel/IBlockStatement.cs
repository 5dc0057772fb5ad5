/*
 * Models a statement block holding a collection of statements, with an IL offset.
 */
namespace Reflector.CodeModel
{
    public interface IBlockStatement : IStatement, IHasIlOffset
    {
        IStatementCollection Statements { get; }
    }
}
