/*
 * Models a null-coalescing expression made of a condition expression and a fallback expression.
 */
namespace Reflector.CodeModel
{
    public interface INullCoalescingExpression : IExpression, IHasIlOffset
    {
        IExpression Condition { get; set; }

        IExpression Expression { get; set; }
    }
}
