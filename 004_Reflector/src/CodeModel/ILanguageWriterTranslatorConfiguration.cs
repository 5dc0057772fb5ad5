/*
 * Lets a configuration receive the translator a language writer uses.
 */
namespace Reflector.CodeModel
{
    public interface ILanguageWriterTranslatorConfiguration
{
        void SetTranslator(ITranslator value);
}
}
