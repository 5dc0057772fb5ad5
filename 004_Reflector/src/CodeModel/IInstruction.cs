/*
 * One IL instruction: an integer code, its offset and an untyped operand value.
 */
namespace Reflector.CodeModel
{
    public interface IInstruction
    {
        int Code { get; set; }

        int Offset { get; set; }
        object Value { get; set; }
    }

}
