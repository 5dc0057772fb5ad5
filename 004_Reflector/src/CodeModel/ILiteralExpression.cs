/*
 * Models a literal constant whose value is stored as an untyped object.
 */
namespace Reflector.CodeModel
{
    public interface ILiteralExpression : IExpression, IHasIlOffset
    {
        object Value { get; set; }
    }
}
