/*
 * A target language with a name, a file extension and a translate flag. It builds a writer from a
 * formatter and a configuration.
 */
namespace Reflector.CodeModel
{
    public interface ILanguage
{
        string FileExtension { get; }
        ILanguageWriter GetWriter(IFormatter formatter, ILanguageWriterConfiguration configuration);


        string Name { get; }

        bool Translate { get; }
}
}
