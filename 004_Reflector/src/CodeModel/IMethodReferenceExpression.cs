/*
 * Models a reference to a method bound to a target expression.
 */
namespace Reflector.CodeModel
{
    public interface IMethodReferenceExpression : IExpression, IHasIlOffset
    {
        IMethodReference Method { get; set; }

        IExpression Target { get; set; }
    }
}
