/*
 * Shows the language manager's languages by name in a drop-down list and keeps the selection and
 * the manager's active language in step both ways. Adding or removing a language rebuilds the
 * whole list. A change of active language only moves the selection, and picking an item makes that
 * language the active one.
 */
using System;
using System.Windows.Forms;
using Reflector.CodeModel;

namespace Reflector.Common
{
	internal class LanguageComboBox : ComboBox
	{
		public LanguageComboBox(LanguageManager manager)
		{
			DropDownStyle = ComboBoxStyle.DropDownList;
			Width = 90;
			this.manager = manager;
			this.manager.ActiveLanguageChanged += new EventHandler(OnChanged);
			this.manager.AddLanguageAdded(new EventHandler(OnLanguageAdded));
			this.manager.AddLanguageRemoved(new EventHandler(OnLanguageRemoved));
			Reset();
		}

		private void OnChanged(object sender, EventArgs e)
		{
			SelectActive();
		}

		private void OnLanguageAdded(object sender, EventArgs e)
		{
			Reset();
		}

		private void OnLanguageRemoved(object sender, EventArgs e)
		{
			Reset();
		}

		private void Reset()
		{
			Items.Clear();
			// Items are added in the manager's order, so an item index equals the language index
			// used by SelectActive and OnSelectedIndexChanged.
			for (int i = 0; i < manager.Languages.Count; i++)
			{
				Items.Add(manager.Languages[i].Name);
			}
			SelectActive();
		}

		private void SelectActive()
		{
			for (int i = 0; i < manager.Languages.Count; i++)
			{
				if (manager.ActiveLanguage == manager.Languages[i])
				{
					SelectedIndex = i;
				}
			}
		}

		protected override void OnSelectedIndexChanged(EventArgs e)
		{
			ILanguage language = manager.Languages[SelectedIndex];
			// Setting SelectedIndex in SelectActive re-enters this method; the comparison stops
			// that echo from reassigning the active language.
			if (language != manager.ActiveLanguage)
			{
				manager.ActiveLanguage = language;
			}
			base.OnSelectedIndexChanged(e);
		}

		private LanguageManager manager;

	}
}
