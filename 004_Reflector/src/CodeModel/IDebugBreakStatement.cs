/*
 * Marks the debug break statement node, which carries only an IL offset.
 */
namespace Reflector.CodeModel
{
    public interface IDebugBreakStatement : IStatement, IHasIlOffset
    {
    }
}
