/*
 * Models reading or writing a field reference on a target expression.
 */
namespace Reflector.CodeModel
{
    public interface IFieldReferenceExpression : IExpression, IHasIlOffset
    {
        IFieldReference Field { get; set; }

        IExpression Target { get; set; }
    }
}
