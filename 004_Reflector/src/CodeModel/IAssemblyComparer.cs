/*
 * Decides whether two assembly references count as equal and returns a boolean.
 */
namespace Reflector.CodeModel
{
    public interface IAssemblyComparer
    {
        bool Equals(IAssemblyReference assemblyReference1, IAssemblyReference assemblyReference2);
    }
}
