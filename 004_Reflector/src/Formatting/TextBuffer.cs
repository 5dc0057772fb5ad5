using System;
using System.Collections;
using Reflector.CodeModel;

namespace Reflector.Formatting
{
	/// <summary>
	/// Writer settings for one piece of declaration text: options set by name, an unset option
	/// reads as empty (off), and a null Visibility shows every member.
	/// </summary>
	internal class TextBuffer : ILanguageWriterConfiguration
	{
		private IDictionary values = new Hashtable();
		private IVisibilityConfiguration visibility;

		public string this[string name]
		{
			get
			{
				string value = (string)this.values[name];
				return (value != null) ? value : string.Empty;
			}
			set
			{
				this.values[name] = value;
			}
		}

		public IVisibilityConfiguration Visibility
		{
			get { return this.visibility; }
			set { this.visibility = value; }
		}
	}
}
