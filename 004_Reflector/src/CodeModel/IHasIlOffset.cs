/*
 * Gives a node a settable IL offset and a read-only start IL offset.
 */
namespace Reflector.CodeModel
{
    public interface IHasIlOffset
    {
        int IlOffset { get; set; }
        int StartIlOffset { get; }
    }
}
