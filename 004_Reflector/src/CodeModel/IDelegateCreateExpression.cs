/*
 * Models creation of a delegate of a given type that binds a method reference to a target
 * expression.
 */
namespace Reflector.CodeModel
{
    public interface IDelegateCreateExpression : IExpression, IHasIlOffset
    {
        ITypeReference DelegateType { get; set; }

        IMethodReference Method { get; set; }

        IExpression Target { get; set; }
    }
}
