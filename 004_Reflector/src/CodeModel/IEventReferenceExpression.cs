/*
 * Models access to an event reference on a target expression.
 */
namespace Reflector.CodeModel
{
    public interface IEventReferenceExpression : IExpression, IHasIlOffset
    {
        IEventReference Event { get; set; }

        IExpression Target { get; set; }
    }
}
