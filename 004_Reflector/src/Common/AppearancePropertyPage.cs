/*
 * An options page that lets the user pick a family and size for two fonts: a browser font, applied
 * to the main window and the analysis formatter, and a code font, applied to the disassembler
 * window. Both are stored in the "AssemblyBrowser" configuration section as "name,size" strings.
 * Commit writes the selectors' values to configuration when the selectors exist, then reads the
 * stored strings back and builds fonts from them; a family or size given to the constructor
 * overrides what is stored. The selector controls are built only once the page has a parent, and
 * Cancel then loads the stored values into them.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;
using Reflector.Documentation;

namespace Reflector.Common
{
	internal class AppearancePropertyPage : Control, IPropertyPage
	{
		/// <summary>
		/// A null familyName or sizeAsText means no override. Commit runs at once, before any
		/// selector exists, so this only applies fonts and writes nothing to configuration.
		/// </summary>
		public AppearancePropertyPage(IConfigurationManager configuration, IWindowManager windows, IFontFormatter analysis, string familyName, string sizeAsText)
		{
			this.configuration = configuration;
			this.windows = windows;
			this.analysis = analysis;
			this.familyName = familyName;
			this.sizeAsText = sizeAsText;

			this.TabStop = false;

			this.Commit();
		}

		/// <summary>
		/// Discards edits by reloading both selectors from configuration. A missing property reads
		/// as an empty string, which SetValue turns into the default-font entry and the "--" size.
		/// The selectors must already exist, so this needs OnParentChanged to have run.
		/// </summary>
		public void Cancel()
		{
			browserFont.SetValue(configuration["AssemblyBrowser"].GetProperty("BrowserFont", string.Empty));
			codeFont.SetValue(configuration["AssemblyBrowser"].GetProperty("CodeFont", string.Empty));
		}

		public void Commit()
		{
			IConfiguration config = configuration["AssemblyBrowser"];
			// The selectors stay null until OnParentChanged builds them, so the constructor's call
			// skips both writes.
			if (browserFont != null)
			{
				string font = browserFont.GetValue();
				config.SetProperty("BrowserFont", font, string.Empty);
			}
			if (codeFont != null)
			{
				string font = codeFont.GetValue();
				config.SetProperty("CodeFont", font, string.Empty);
			}
			// Fonts are applied only when the window manager is the main form; configuration is
			// still written when it is not.
			FrmMain main = this.windows as FrmMain;
			if (main != null)
			{
				// The system menu font supplies any part the stored string lacks. For example, a
				// stored "Consolas" gives Consolas at the menu font's size, and an empty string
				// gives the menu font unchanged.
				string familyName = SystemInformation.MenuFont.Name;
				float sizeInPoints = SystemInformation.MenuFont.SizeInPoints;

				string browserName = familyName;
				float browserSize = sizeInPoints;
				string browser = config.GetProperty("BrowserFont", string.Empty);
				string[] browserData;
				if (browser != null && browser.Length > 0)
				{
					browserData = browser.Split(',');
					if (browserData.Length > 0 && browserData[0].Length > 0)
					{
						browserName = browserData[0].Trim();
					}
					if (browserData.Length > 1 && browserData[1].Length > 0)
					{
						// The invariant culture makes "9.5" parse the same under every locale.
						// Unlike the override below, a malformed stored size is not caught here.
						browserSize = Single.Parse(browserData[1].Trim(), CultureInfo.InvariantCulture);
					}
				}

				string codeName = familyName;
				float codeSize = sizeInPoints;
				string code = config.GetProperty("CodeFont", string.Empty);
				string[] data;
				if (code != null && code.Length > 0)
				{
					data = code.Split(',');
					if (data.Length > 0 && data[0].Length > 0)
					{
						codeName = data[0].Trim();
					}
					if (data.Length > 1 && data[1].Length > 0)
					{
						codeSize = Single.Parse(data[1].Trim(), CultureInfo.InvariantCulture);
					}
				}

				// The constructor's family override replaces both font names and ignores
				// configuration.
				if (this.familyName != null)
				{
					browserName = this.familyName;
					codeName = this.familyName;
				}

				if (this.sizeAsText != null)
				{
					// Both sizes parse the same text, so if it is invalid the message box shows
					// and both sizes keep the value from configuration or the menu font.
					try
					{
						browserSize = Single.Parse(this.sizeAsText, CultureInfo.InvariantCulture);
						codeSize = Single.Parse(this.sizeAsText, CultureInfo.InvariantCulture);
					}
					catch (FormatException)
					{
						MessageBox.Show(null, "The specified font size is invalid.", StringTable.GetString("ApplicationName"), MessageBoxButtons.OK, MessageBoxIcon.Error);
					}
				}

				main.Font = new Font(browserName, browserSize);
				this.analysis.Font = new Font(browserName, browserSize);
				IWindow window = this.windows.Windows["DisassemblerWindow"];
				if (window != null)
				{
					// The code font is applied only if a window named "DisassemblerWindow" is
					// registered.
					window.Content.Font = new Font(codeName, codeSize);
				}
			}
		}

		/// <summary>
		/// Each time the page gains a parent, the children are cleared and rebuilt, so re-parenting
		/// does not duplicate them. Labels fill the first 85 pixels and the selectors start at x
		/// 85, with rows 27 pixels apart.
		/// </summary>
		protected override void OnParentChanged(EventArgs e)
		{
			if (this.Parent != null)
			{
				this.Controls.Clear();
				this.ClientSize = new Size(256, 240);

				Label label = new Label();
				label.FlatStyle = FlatStyle.System;
				label.Location = new Point(0, 3);
				label.Size = new Size(85, 16);
				label.Text = "&Browser Font:";
				this.Controls.Add(label);

				browserFont = new FontSelector();
				browserFont.Location = new Point(85, 0);
				this.Controls.Add(browserFont);

				label = new Label();
				label.FlatStyle = FlatStyle.System;
				label.Location = new Point(0, 30);
				label.Size = new Size(85, 16);
				label.Text = "&Code Font:";
				this.Controls.Add(label);

				codeFont = new FontSelector();
				codeFont.Location = new Point(85, 27);
				this.Controls.Add(codeFont);

				// Cancel runs before Commit so that Commit writes back the stored strings rather
				// than the selectors' initial defaults.
				this.Cancel();
				this.Commit();
			}
			base.OnParentChanged(e);
		}

		public string Title 
		{
			get 
			{
				return "Appearance";
			}
		}

		/// <summary>
		/// Pairs a family box with a size box 5 pixels to its right, and sizes itself to wrap both
		/// with a 1-pixel margin.
		/// </summary>
		private sealed class FontSelector : Control
		{
			FontFamilyBox nameSelector;
			FontSizeBox sizeSelector;

			public FontSelector()
			{
				this.TabStop = false;

				this.nameSelector = new FontFamilyBox();
				this.nameSelector.Location = new Point(0, 0);
				this.Controls.Add(this.nameSelector);

				this.sizeSelector = new FontSizeBox();
				this.sizeSelector.Location = new Point(this.nameSelector.Width + 5, 0);
				this.Controls.Add(this.sizeSelector);

				this.Height = this.nameSelector.Height + 1;
				this.Width = this.sizeSelector.Right + 1;
			}

			/// <summary>
			/// Returns the family alone when the size is "--" (stored as 0); otherwise it returns
			/// "family,size" formatted with the invariant culture. For example, Arial at size 10
			/// gives "Arial,10", and the default entry with "--" gives an empty string.
			/// </summary>
			public string GetValue()
			{
				string name = (this.nameSelector.GetFamily() == null) ? string.Empty : this.nameSelector.GetFamily();
				if (this.sizeSelector.GetSize() == (float)0)
				{
					return name;
				}
				else
				{
					return this.nameSelector.GetFamily() + "," + this.sizeSelector.GetSize().ToString(CultureInfo.InvariantCulture);
				}
			}

			/// <summary>
			/// This is the inverse of GetValue. The text before the first comma is the family, and
			/// the text after it is the size; when there is no comma the size shows "--".
			/// </summary>
			public void SetValue(string font)
			{
				if (font == null || font.Length == 0)
				{
					this.nameSelector.SetFamily(string.Empty);
					this.sizeSelector.SetSize((float)0);
				}
				else
				{
					string[] data = font.Split(',');
					this.nameSelector.SetFamily(data[0].Trim());
					if (data.Length > 1)
					{
						this.sizeSelector.SetSize(Single.Parse(data[1].Trim()));
					}
					else
					{
						this.sizeSelector.SetSize((float)0);
					}
				}
			}

			/// <summary>
			/// Item 0 is the default-font entry. The installed families are loaded lazily, on the
			/// first drop-down or key press, and loaded again after the system reports a change to
			/// the installed fonts.
			/// </summary>
			private class FontFamilyBox : ComboBox
			{
				private bool refreshFonts = true;

				public FontFamilyBox()
				{
					this.Width = 123;
					this.DropDownWidth = 200;
					this.DropDownStyle = ComboBoxStyle.DropDownList;
					this.MaxDropDownItems = 12;
					this.Items.Add("-- Default Font --");
					this.refreshFonts = true;
				}

				public string GetFamily()
				{
					if (SelectedIndex == 0)
					{
						return string.Empty;
					}
					else
					{
						return this.Text;
					}
				}

				/// <summary>
				/// A family that is not in the list replaces every item after the default entry and
				/// is selected at index 1. This lets a stored family be shown before the full list
				/// has been loaded.
				/// </summary>
				public void SetFamily(string font)
				{
					if (font == null || font.Length == 0)
					{
						SelectedIndex = 0;
					}
					else
					{
						int index = Items.IndexOf(font);
						if (index != -1)
						{
							SelectedIndex = index;
						}
						else
						{
							for (int i = Items.Count - 1; i > 0; i--)
							{
								Items.RemoveAt(i);
							}
							Items.Add(font);
							SelectedIndex = 1;
						}
					}
				}

				private void OnFontsInstalledChanged(object sender, EventArgs e)
				{
					this.refreshFonts = true;
				}

				/// <summary>
				/// Runs only while the flag is set, and clears it first so later calls do nothing.
				/// Only families that offer a regular style are listed. The lowercase key merges
				/// names that differ only in case, and the last one seen wins. After the list is
				/// rebuilt, the previously shown text is selected again, or inserted at index 1 if
				/// that family is no longer installed.
				/// </summary>
				private void RefreshFonts()
				{
					if (this.refreshFonts)
					{
						this.refreshFonts = false;

						Cursor oldCursor = Cursor.Current;
						Cursor.Current = Cursors.WaitCursor;

						string name = this.Text;
						string[] fonts = null;

						System.Collections.Hashtable ht = new System.Collections.Hashtable();
						System.Drawing.FontFamily[] families = System.Drawing.FontFamily.Families;
						for (int i = 0; i < families.Length; i++)
						{
							if (families[i].IsStyleAvailable(System.Drawing.FontStyle.Regular))
							{
								ht[families[i].Name.ToLower(CultureInfo.InvariantCulture)] = families[i].Name;
							}
						}
						fonts = new string[ht.Count];
						ht.Values.CopyTo(fonts, 0);
						Array.Sort(fonts);

						for (int i = Items.Count - 1; i > 0; i--)
						{
							Items.RemoveAt(i);
						}
						Items.AddRange(fonts);

						if (name.Length != 0)
						{
							int index = Items.IndexOf(name);
							if (index != -1)
							{
								SelectedIndex = index;
							}
							else
							{
								Items.Insert(1, name);
								SelectedIndex = 1;
							}
						}

						Cursor.Current = oldCursor;
					}
				}

				protected override void OnDropDown(EventArgs e)
				{
					this.RefreshFonts();
					base.OnDropDown(e);
				}

				protected override void OnHandleCreated(EventArgs e)
				{
					// The handler is attached while a handle exists and detached when the handle
					// is destroyed. The static SystemEvents event would otherwise keep a reference
					// to this box.
					Microsoft.Win32.SystemEvents.InstalledFontsChanged += new EventHandler(this.OnFontsInstalledChanged);
					base.OnHandleCreated(e);
				}

				protected override void OnHandleDestroyed(EventArgs e)
				{
					Microsoft.Win32.SystemEvents.InstalledFontsChanged -= new EventHandler(this.OnFontsInstalledChanged);
					base.OnHandleDestroyed(e);
				}

				/// <summary>
				/// Keyboard selection can change the item without opening the list, so a key press
				/// also triggers the lazy load.
				/// </summary>
				protected override void OnKeyDown(KeyEventArgs e)
				{
					this.RefreshFonts();
					base.OnKeyDown(e);
				}
			}

			/// <summary>
			/// Index 0, "--", means that no size is chosen and is reported as 0. The remaining
			/// items are fixed point sizes.
			/// </summary>
			private sealed class FontSizeBox : ComboBox
			{
				private static readonly float[] sizeValues = new float[] { 6, 7, 8, 9, 10, 11, 12, 14, 16, 18, 20, 22, 24, 36, 48, 72 };

				public FontSizeBox()
				{
					this.Width = 40;
					this.DropDownWidth = 40;
					this.MaxDropDownItems = 12;
					this.DropDownStyle = ComboBoxStyle.DropDownList;
					this.Items.Add("--");
					for (int i = 0; i < sizeValues.Length; i++)
					{
						this.Items.Add(sizeValues[i].ToString(CultureInfo.InvariantCulture));
					}
				}

				public float GetSize()
				{
					if (this.Text == "--")
					{
						return (float)0;
					}
					else
					{
						// Parsed with the invariant culture, matching the way the items were
						// formatted.
						return Single.Parse(this.Text, CultureInfo.InvariantCulture);
					}
				}

				public void SetSize(float size)
				{
					if (size == 0)
					{
						this.Text = "--";
					}
					else
					{
						this.Text = size.ToString(CultureInfo.InvariantCulture);
					}
				}
			}
		}

		private IConfigurationManager configuration;
		private IWindowManager windows;
		private IFontFormatter analysis;
		/// <summary>
		/// Optional family override applied to both fonts in Commit; null means use configuration.
		/// </summary>
		private string familyName;
		/// <summary>
		/// Optional size override as text, parsed in Commit; null means use configuration.
		/// </summary>
		private string sizeAsText;
		private FontSelector browserFont;
		private FontSelector codeFont;
	}
}
