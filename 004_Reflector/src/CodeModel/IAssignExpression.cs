/*
 * Models an assignment of a value expression to a target expression, with an IL offset.
 */
namespace Reflector.CodeModel
{
    public interface IAssignExpression : IExpression, IHasIlOffset
    {
        IExpression Expression { get; set; }

        IExpression Target { get; set; }
    }
}
