/*
 * Models a cast of an expression to a target type, with an IL offset.
 */
namespace Reflector.CodeModel
{
    public interface ICastExpression : IExpression, IHasIlOffset
    {
        IExpression Expression { get; set; }

        IType TargetType { get; set; }
    }
}
