namespace Reflector.Translation
{
	/// <summary>
	/// The switches that select what the translator and the optimizer pipeline rebuild. A new
	/// instance has every switch on. The "Optimization" setting of the "Disassembler"
	/// configuration ("1.0", "2.0", "3.5", "4.0") turns on the language features of that
	/// framework version and leaves the later ones off.
	/// </summary>
	internal sealed class TranslateConfig
	{
		public TranslateConfig()
		{
		}

		public TranslateConfig(string optimization)
		{
			bool v2 = optimization != "1.0";
			bool v35 = v2 && optimization != "2.0";
			this.AnonymousMethods = v2;
			this.Iterators = v2;
			this.NullableTypes = v2;
			this.LambdaExpressions = v35;
			this.QueryExpressions = v35;
			this.ObjectInitializers = v35;
			this.P8 = v35;
			this.AutomaticProperties = v35;
			this.UsePropertyBackingFields = v35;
			this.Dynamic = v35 && optimization != "3.5";
		}

		public bool AnonymousMethods { get; set; } = true;

		public bool AutomaticProperties { get; set; } = true;

		public bool Dynamic { get; set; } = true;

		public bool Iterators { get; set; } = true;

		public bool LambdaExpressions { get; set; } = true;

		public bool NullableTypes { get; set; } = true;

		public bool ObjectInitializers { get; set; } = true;

		public bool QueryExpressions { get; set; } = true;

		public bool UsePropertyBackingFields { get; set; } = true;

		/// <summary>
		/// Together with P8, lets the translater fold a member assignment or an Add call that it
		/// has just emitted into the object or collection initializer of the creation before it.
		/// </summary>
		public bool P6 { get; set; } = true;

		public bool P8 { get; set; } = true;

		public bool P11 { get; set; } = true;
	}
}
