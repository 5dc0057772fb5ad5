/*
 * Creates an ITranslator from two strings, documentation and optimization.
 */
namespace Reflector
{
    public interface ITranslatorManager
    {
        ITranslator CreateDisassembler(string documentation, string optimization);
    }
}
