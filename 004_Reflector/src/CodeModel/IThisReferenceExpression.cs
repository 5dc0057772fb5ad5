/*
 * Marks the this keyword node, which refers to the current instance.
 */
namespace Reflector.CodeModel
{
    public interface IThisReferenceExpression : IExpression, IHasIlOffset
    {
    }
}
