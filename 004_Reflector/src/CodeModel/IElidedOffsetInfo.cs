/*
 * Records integer IL offsets: adds one, copies all from another instance, and returns them as an
 * array.
 */
namespace Reflector.CodeModel
{
    public interface IElidedOffsetInfo 
    {
        void AddElidedOffset(int offset);
        void CopyElidedOffsets(IElidedOffsetInfo from);
        int[] GetElidedOffsets();
    }
}
