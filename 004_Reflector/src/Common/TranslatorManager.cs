namespace Reflector.Common
{
	using Reflector.Translation;

	/// <summary>
	/// Hands out translators set up by the "Disassembler" configuration. A null argument takes
	/// the configured value: "Optimization" ("None", "1.0", "2.0", "3.5" or "4.0", as the
	/// toolbar combo shows it, "4.0" when unset) picks the rebuilt language features, "None"
	/// leaves the statements as the IL gives them; "Documentation" set to "None" leaves the
	/// documentation off the translated copies.
	/// </summary>
	internal class TranslatorManager : ITranslatorManager
	{
		private readonly IConfigurationManager configurationManager;

		public TranslatorManager(IConfigurationManager configurationManager)
		{
			this.configurationManager = configurationManager;
		}

		public ITranslator CreateDisassembler(string documentation, string optimization)
		{
			IConfiguration configuration = this.configurationManager["Disassembler"];
			if (documentation == null)
			{
				documentation = configuration.GetProperty("Documentation", "Formatted");
			}
			if (optimization == null)
			{
				optimization = configuration.GetProperty("Optimization", "4.0");
			}
			return new Translator(new TranslateConfig(optimization), optimization != "None", documentation != "None");
		}
	}
}
