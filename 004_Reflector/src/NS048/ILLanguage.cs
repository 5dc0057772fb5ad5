namespace Reflector.NS048
{
    using Reflector;
    using Reflector.CodeModel;

    /// <summary>
    /// Output language that hands IL writing to ILWriter; files it produces use the .il
    /// extension.
    /// </summary>
    internal class ILLanguage : ILanguage
    {
		public ILanguageWriter GetWriter(IFormatter formatter, ILanguageWriterConfiguration configuration)
		{
            return new ILWriter(formatter, configuration);
		}

		public string FileExtension
		{
			get
			{
				return ".il";
			}
		}

		public string Name
		{
			get
			{
                return "IL";
			}
		}

		public bool Translate
		{
			get
			{
				return false;
			}
		}
    }
}
