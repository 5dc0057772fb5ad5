/*
 * Models access to a property reference on a target expression.
 */
namespace Reflector.CodeModel
{
    public interface IPropertyReferenceExpression : IExpression, IHasIlOffset
    {
        IPropertyReference Property { get; set; }

        IExpression Target { get; set; }
    }
}
