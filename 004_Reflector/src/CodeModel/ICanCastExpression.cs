/*
 * Models a test of whether an expression can be cast to a target type.
 */
namespace Reflector.CodeModel
{
    public interface ICanCastExpression : IExpression, IHasIlOffset
    {
        IExpression Expression { get; set; }

        IType TargetType { get; set; }
    }
}
