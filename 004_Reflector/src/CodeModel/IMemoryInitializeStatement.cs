/*
 * Models filling memory at an offset with a value over a length, all three given as expressions.
 */
namespace Reflector.CodeModel
{
    public interface IMemoryInitializeStatement : IStatement, IHasIlOffset
    {
        IExpression Length { get; set; }

        IExpression Offset { get; set; }

        IExpression Value { get; set; }
    }
}
