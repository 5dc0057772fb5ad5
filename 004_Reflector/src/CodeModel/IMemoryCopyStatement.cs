/*
 * Models copying a length of memory from a source expression to a destination expression.
 */
namespace Reflector.CodeModel
{
    public interface IMemoryCopyStatement : IStatement, IHasIlOffset
    {
        IExpression Destination { get; set; }

        IExpression Length { get; set; }

        IExpression Source { get; set; }
    }

}
