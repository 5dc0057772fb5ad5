/*
 * Shows and edits the output language and the disassembler settings on an options page. The child
 * controls are built only when the page gets a parent, in OnParentChanged, which ends by calling
 * Cancel to load the stored values. Cancel and Commit both read those controls, so neither may run
 * before the page has a parent. Cancel copies the configuration into the controls and Commit
 * writes it back. Each combo box setting goes through a fixed array whose order matches the box's
 * items.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace Reflector.Common
{
    /// <summary>
    /// Options page for the output language and the "Disassembler" settings the decompiler and
    /// its views read: Optimization, Documentation, Indentation, ShowSymbols and
    /// SaveTabsWhenICloseReflector. Values equal to the readers' defaults are not stored.
    /// </summary>
    internal class LanguagePropertyPage : Control, IPropertyPage
    {
        /// <summary>
        /// Stored values, in the same order as the combo box texts added in OnParentChanged:
        /// picking ".NET 3.5" (index 3) stores "3.5". Reordering one list without the other changes
        /// what gets saved and what gets shown.
        /// </summary>
        private static readonly string[] optimizations = new string[] { "None", "1.0", "2.0", "3.5", "4.0" };
        private static readonly string[] documentations = new string[] { "None", "XML", "Formatted" };

        private IConfigurationManager configurationManager;
        private ILanguageManager languageManager;
        private ComboBox languageComboBox;
        private ComboBox optimizationComboBox;
        private ComboBox documentationComboBox;
        private NumericUpDown indentationUpDown;
        private CheckBox symbolsCheckBox;
        private CheckBox saveTabsCheckBox;

        public LanguagePropertyPage(IConfigurationManager configurationManager, ILanguageManager languageManager) {
            this.configurationManager = configurationManager;
            this.languageManager = languageManager;

            // The page itself is skipped by the Tab key, and focus goes to its child controls.
            TabStop = false;
        }

        public void Cancel() {
            IConfiguration configuration = configurationManager["Disassembler"];
            // An active language that is not in the list gives index -1, which leaves the combo
            // box empty. Commit then leaves the active language unchanged.
            languageComboBox.SelectedIndex = languageManager.Languages.IndexOf(languageManager.ActiveLanguage);
            // A stored value not found in the array gives -1, which Math.Max turns into 0, so an
            // unknown optimization such as "3.0" shows as None.
            optimizationComboBox.SelectedIndex = Math.Max(0, Array.IndexOf(optimizations, configuration.GetProperty("Optimization", "4.0")));
            documentationComboBox.SelectedIndex = Math.Max(0, Array.IndexOf(documentations, configuration.GetProperty("Documentation", "Formatted")));
            int indentation;
            if (!int.TryParse(configuration.GetProperty("Indentation", "4"), NumberStyles.Integer, CultureInfo.InvariantCulture, out indentation)) {
                indentation = 4;
            }
            // The value is clamped to the control's 1..16 range, so a stored "40" shows as 16 and
            // "0" shows as 1. Text that does not parse has already fallen back to 4 above.
            indentationUpDown.Value = Math.Min(indentationUpDown.Maximum, Math.Max(indentationUpDown.Minimum, indentation));
            // Any stored text other than exactly "true", including "True", leaves the box
            // unchecked.
            symbolsCheckBox.Checked = configuration.GetProperty("ShowSymbols", "true") == "true";
            saveTabsCheckBox.Checked = configuration.GetProperty("SaveTabsWhenICloseReflector", "true") == "true";
        }

        public void Commit() {
            IConfiguration configuration = configurationManager["Disassembler"];
            // SelectedIndex is used directly as an array index. Cancel sets it to 0 or more and
            // the boxes are drop-down lists only, so it stays in range.
            configuration.SetProperty("Optimization", optimizations[optimizationComboBox.SelectedIndex], "4.0");
            configuration.SetProperty("Documentation", documentations[documentationComboBox.SelectedIndex], "Formatted");
            configuration.SetProperty("Indentation", ((int)indentationUpDown.Value).ToString(CultureInfo.InvariantCulture), "4");
            configuration.SetProperty("ShowSymbols", symbolsCheckBox.Checked ? "true" : "false", "true");
            configuration.SetProperty("SaveTabsWhenICloseReflector", saveTabsCheckBox.Checked ? "true" : "false", "true");
            if (languageComboBox.SelectedIndex != -1) {
                languageManager.ActiveLanguage = languageManager.Languages[languageComboBox.SelectedIndex];
            }
        }

        protected override void OnParentChanged(EventArgs e) {
            if (Parent != null) {
                // Clearing first means a page that gets a new parent is rebuilt rather than
                // getting a second set of controls.
                Controls.Clear();
                ClientSize = new Size(0x100, 240);
                languageComboBox = AddComboBox("&Language:", 0);
                // The items follow the Languages order, so a combo box index is also an index into
                // Languages in Cancel and Commit.
                foreach (Reflector.CodeModel.ILanguage language in languageManager.Languages) {
                    languageComboBox.Items.Add(language.Name);
                }
                optimizationComboBox = AddComboBox("&Optimization:", 0x1c);
                optimizationComboBox.Items.AddRange(new object[] { "None", ".NET 1.0", ".NET 2.0", ".NET 3.5", ".NET 4.0" });
                documentationComboBox = AddComboBox("&Documentation:", 0x38);
                documentationComboBox.Items.AddRange(new object[] { "None", "XML Comments", "Formatted" });
                Label label = new Label();
                label.FlatStyle = FlatStyle.System;
                label.Text = "&Indentation:";
                label.Location = new Point(0, 0x57);
                label.Size = new Size(90, 0x10);
                Controls.Add(label);
                indentationUpDown = new NumericUpDown();
                indentationUpDown.Minimum = 1;
                indentationUpDown.Maximum = 16;
                indentationUpDown.Location = new Point(95, 0x54);
                indentationUpDown.Width = 50;
                Controls.Add(indentationUpDown);
                symbolsCheckBox = new CheckBox();
                symbolsCheckBox.FlatStyle = FlatStyle.System;
                symbolsCheckBox.Location = new Point(0, 0x70);
                symbolsCheckBox.Size = new Size(250, 0x18);
                symbolsCheckBox.Text = "Show PDB &symbols";
                Controls.Add(symbolsCheckBox);
                saveTabsCheckBox = new CheckBox();
                saveTabsCheckBox.FlatStyle = FlatStyle.System;
                saveTabsCheckBox.Location = new Point(0, 0x88);
                saveTabsCheckBox.Size = new Size(250, 0x18);
                saveTabsCheckBox.Text = "Save &tabs when closing";
                Controls.Add(saveTabsCheckBox);
                Cancel();
            }
            base.OnParentChanged(e);
        }

        private ComboBox AddComboBox(string text, int top) {
            Label label = new Label();
            label.FlatStyle = FlatStyle.System;
            label.Text = text;
            // The label starts 3 pixels below the combo box's top. Labels sit at column 0 and
            // inputs at column 95, the same columns the indentation row uses.
            label.Location = new Point(0, top + 3);
            label.Size = new Size(90, 0x10);
            Controls.Add(label);
            ComboBox comboBox = new ComboBox();
            comboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBox.Location = new Point(95, top);
            comboBox.Width = 150;
            Controls.Add(comboBox);
            return comboBox;
        }

        public string Title {
            get { return "Language"; }
        }
    }
}
