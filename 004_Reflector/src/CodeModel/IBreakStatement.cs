/*
 * Marks the break statement node, which leaves a loop or switch.
 */
namespace Reflector.CodeModel
{
    public interface IBreakStatement : IStatement, IHasIlOffset
    {
    }
}
