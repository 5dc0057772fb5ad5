/*
 * Turns an assembly reference plus a local path into an IAssembly.
 */
namespace Reflector.CodeModel
{
    public interface IAssemblyResolver
    {
        IAssembly Resolve(IAssemblyReference value, string localPath);
    }
}
