namespace Reflector.NS048
{
    using Reflector;
    using Reflector.CodeModel;

    /// <summary>
    /// Output language that hands C# writing to CSharpWriter; files it produces use the .cs
    /// extension.
    /// </summary>
    internal class CSharp : ILanguage
    {
		public ILanguageWriter GetWriter(IFormatter formatter, ILanguageWriterConfiguration configuration)
		{
            return new CSharpWriter(formatter, configuration);
		}

		public string FileExtension
		{
			get
			{
				return ".cs";
			}
		}

		public string Name
		{
			get
			{
                return "C#";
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
