using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Reflector.CodeModel;

namespace Reflector.Common
{
	/// <summary>
	/// The registered output languages in registration order and the active one. Changing the
	/// active language raises ActiveLanguageChanged; registering or removing one raises the
	/// handlers added through AddLanguageAdded/AddLanguageRemoved with the language as sender.
	/// </summary>
	internal class LanguageManager : ILanguageManager
	{
		private List<ILanguage> languages = new List<ILanguage>();
		private ILanguage activeLanguage;
		private EventHandler languageAdded;
		private EventHandler languageRemoved;

		public event EventHandler ActiveLanguageChanged;

		public List<ILanguage> Languages
		{
			get { return this.languages; }
		}

		public ILanguage ActiveLanguage
		{
			get
			{
				return this.activeLanguage;
			}
			set
			{
				if (value != this.activeLanguage)
				{
					this.activeLanguage = value;
					EventHandler handler = this.ActiveLanguageChanged;
					if (handler != null)
					{
						handler(this, EventArgs.Empty);
					}
				}
			}
		}

		public void RegisterLanguage(ILanguage language)
		{
			if (language == null)
			{
				throw new ArgumentNullException("language");
			}
			this.languages.Add(language);
			if (this.languageAdded != null)
			{
				this.languageAdded(language, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Removing the active language makes the first remaining one active (none when the list
		/// is empty).
		/// </summary>
		public void UnregisterLanguage(ILanguage language)
		{
			if (this.languages.Remove(language))
			{
				if (this.languageRemoved != null)
				{
					this.languageRemoved(language, EventArgs.Empty);
				}
				if (language == this.activeLanguage)
				{
					this.ActiveLanguage = (this.languages.Count > 0) ? this.languages[0] : null;
				}
			}
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		public void AddLanguageAdded(EventHandler handler)
		{
			this.languageAdded += handler;
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		public void AddLanguageRemoved(EventHandler handler)
		{
			this.languageRemoved += handler;
		}
	}
}
