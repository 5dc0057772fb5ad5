/*
 * Marks the variable argument list node of a varargs method.
 */
namespace Reflector.CodeModel
{
    public interface IArgumentListExpression : IExpression, IHasIlOffset
    {
    }
}
