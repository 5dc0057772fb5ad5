/*
 * Models invoking a delegate target expression with a list of argument expressions.
 */
namespace Reflector.CodeModel
{
    public interface IDelegateInvokeExpression : IExpression, IHasIlOffset
    {
        IExpressionCollection Arguments { get; }

        IExpression Target { get; set; }
    }
}
