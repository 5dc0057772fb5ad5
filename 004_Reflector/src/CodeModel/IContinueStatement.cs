/*
 * Marks the continue statement node, which jumps to the next loop iteration.
 */
namespace Reflector.CodeModel
{
    public interface IContinueStatement : IStatement, IHasIlOffset
    {
    }
}
