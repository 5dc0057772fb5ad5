/*
 * Models a custom attribute by the constructor it calls and its argument expressions.
 */
namespace Reflector.CodeModel
{
    public interface ICustomAttribute
{
        IExpressionCollection Arguments { get; }
        IMethodReference Constructor { get; set; }
}
}
