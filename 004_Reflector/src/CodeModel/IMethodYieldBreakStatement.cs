/*
 * Marks the yield break statement node, which ends an iterator method.
 */
namespace Reflector.CodeModel
{
    public interface IMethodYieldBreakStatement : IStatement, IHasIlOffset
    {
    }
}
