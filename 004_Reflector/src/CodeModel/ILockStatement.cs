/*
 * Models a lock on an expression around a body block, with the IL offset where the lock is
 * released.
 */
namespace Reflector.CodeModel
{
    public interface ILockStatement : IStatement, IHasIlOffset
    {
        IBlockStatement Body { get; set; }

        IExpression Expression { get; set; }

        int ReleaseIlOffset { get; set; }
    }
}
