/*
 * Exposes known assembly locations and search directories, and looks up a location string for a
 * reference and a local path.
 */
namespace Reflector.CodeModel
{
    public interface IAssemblyCache
    {

        IAssemblyLocationCollection Assemblies { get; }
        IStringCollection Directories { get; }
        string QueryLocation(IAssemblyReference value, string localPath);
    }
}
