/*
 * Supplies the writer delegate that a language writer should notify.
 */
namespace Reflector.CodeModel
{
    public interface ILanguageWriterDelegateConfiguration
    {
        ILanguageWriterDelegate WriterDelegate { get; }
    }
}
