/*
 * Gives a language writer named string settings through the indexer, and a visibility
 * configuration.
 */
namespace Reflector.CodeModel
{
    public interface ILanguageWriterConfiguration
{
        string this[string name] { get; }
        IVisibilityConfiguration Visibility { get; }
}
}
