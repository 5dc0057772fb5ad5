/*
 * Models a statement that attaches a listener expression to an event reference.
 */
namespace Reflector.CodeModel
{
    public interface IAttachEventStatement : IStatement, IHasIlOffset
    {
        IEventReferenceExpression Event { get; set; }

        IExpression Listener { get; set; }
    }
}
