/*
 * Looks up an IConfiguration by name through a string indexer.
 */
namespace Reflector
{
    public interface IConfigurationManager
    {
        IConfiguration this[string name] { get; }
    }
}
