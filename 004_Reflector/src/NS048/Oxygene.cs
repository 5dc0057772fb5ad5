namespace Reflector.NS048
{
    using Reflector;
    using Reflector.CodeModel;

    /// <summary>
    /// Output language that hands Oxygene writing to OxygeneWriter; files it produces use the .pas
    /// extension.
    /// </summary>
    internal class Oxygene : ILanguage
    {
		public ILanguageWriter GetWriter(IFormatter formatter, ILanguageWriterConfiguration configuration)
		{
            return new OxygeneWriter(formatter, configuration);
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
                return "Oxygene";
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
