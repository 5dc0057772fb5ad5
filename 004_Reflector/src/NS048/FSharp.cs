/*
 * Registers F# as a language: each GetWriter call returns a new FSharpWriter for the given
 * formatter and configuration, with .fs as the file extension and Translate set to true.
 */
namespace Reflector.NS048
{
    using Reflector;
    using Reflector.CodeModel;

    internal class FSharp : ILanguage
    {
		public ILanguageWriter GetWriter(IFormatter formatter, ILanguageWriterConfiguration configuration)
		{
            return new FSharpWriter(formatter, configuration);
		}

		public string FileExtension
		{
			get
			{
				return ".fs";
			}
		}

		public string Name
		{
			get
			{
                return "F#";
			}
		}

		public bool Translate
		{
			get
			{
				return true;
			}
		}
    }
}
