namespace Reflector.NS048
{
    using Reflector;
    using Reflector.CodeModel;

    /// <summary>
    /// Output language that hands Delphi writing to DelphiWriter; files it produces use the .pas
    /// extension.
    /// </summary>
    internal class Delphi : ILanguage
    {
		public ILanguageWriter GetWriter(IFormatter formatter, ILanguageWriterConfiguration configuration)
		{
            return new DelphiWriter(formatter, configuration);
		}

		public string FileExtension
		{
			get
			{
				return ".pas";
			}
		}

		public string Name
		{
			get
			{
                return "Delphi";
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
