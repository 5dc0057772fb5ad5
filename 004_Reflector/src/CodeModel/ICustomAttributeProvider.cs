/*
 * Implemented by any code model item that carries a collection of custom attributes.
 */
namespace Reflector.CodeModel
{
    public interface ICustomAttributeProvider
    {
        ICustomAttributeCollection Attributes { get; }
    }
}
