/*
 * Marks the base keyword node, which refers to inherited members.
 */
namespace Reflector.CodeModel
{
    public interface IBaseReferenceExpression : IExpression, IHasIlOffset
    {
    }
}
