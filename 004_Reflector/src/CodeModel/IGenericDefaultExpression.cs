/*
 * Models the default value of a given generic argument.
 */
namespace Reflector.CodeModel
{
    public interface IGenericDefaultExpression : IExpression, IHasIlOffset
    {
        IGenericArgument GenericArgument { get; set; }
    }
}
