/*
 * Models calling a method expression with a list of argument expressions.
 */
namespace Reflector.CodeModel
{
    public interface IMethodInvokeExpression : IExpression, IHasIlOffset
    {
        IExpressionCollection Arguments { get; }

        IExpression Method { get; set; }
    }
}
