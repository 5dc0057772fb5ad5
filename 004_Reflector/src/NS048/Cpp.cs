namespace Reflector.NS048
{
    using Reflector;
    using Reflector.CodeModel;

    /// <summary>
    /// Output language that hands C++/CLI writing to CppWriter; files it produces use the .cpp
    /// extension.
    /// </summary>
    internal class Cpp : ILanguage
    {
		public ILanguageWriter GetWriter(IFormatter formatter, ILanguageWriterConfiguration configuration)
		{
            return new CppWriter(formatter, configuration);
		}

		public string FileExtension
		{
			get
			{
				return ".cpp";
			}
		}

		public string Name
		{
			get
			{
                return "C++";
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
