/*
 * Exposes a read-only integer metadata token for an item.
 */
namespace Reflector.CodeModel
{
    public interface IMetadataItem
{
        int Token { get; }
}

}
