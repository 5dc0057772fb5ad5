/*
 * Models an initializer that assigns a value expression to a referenced member.
 */
namespace Reflector.CodeModel
{
    public interface IMemberInitializerExpression : IExpression, IHasIlOffset
    {
        IMemberReference Member { get; set; }

        IExpression Value { get; set; }
    }
}
