namespace Reflector.NS048
{
    using Reflector;
    using Reflector.CodeModel;

    /// <summary>
    /// Output language that hands Visual Basic writing to VBWriter; files it produces use the .vb
    /// extension. The enum viewer picks its own VB writer by this Name.
    /// </summary>
    internal class VB : ILanguage
    {
		public ILanguageWriter GetWriter(IFormatter formatter, ILanguageWriterConfiguration configuration)
		{
            return new VBWriter(formatter, configuration);
		}

		public string FileExtension
		{
			get
			{
				return ".vb";
			}
		}

		public string Name
		{
			get
			{
                return "Visual Basic";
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
