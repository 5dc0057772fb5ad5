/*
 * Builds a settings page that edits the "AssemblyBrowser" configuration section, with four check
 * boxes for true/false options and a drop-down for the visibility filter. OnParentChanged creates
 * the controls and then calls Cancel, which copies the stored values into them, and Commit writes
 * the control states back. Cancel and Commit both use the control fields, so they work only after
 * OnParentChanged has run at least once. Booleans are stored as the strings "true" and "false",
 * and visibility as "*" or "PublicOnly".
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Reflector.Common
{
    internal class BrowserPropertyPage : Control, IPropertyPage
    {
        private IConfigurationManager configurationManager;
        private CheckBox flattenNamespacesCheckBox;
        private CheckBox showInheritedMembersCheckBox;
        private CheckBox sideBySideVersioningCheckBox;
        private CheckBox autoResolveCheckBox;
        private ComboBox visibilityComboBox;

        public BrowserPropertyPage(IConfigurationManager configurationManager) {
            this.configurationManager = configurationManager;

            // The container itself is skipped when tabbing, so focus goes to its child controls.
            TabStop = false;
        }

        public void Cancel() {
            // Restores the controls from configuration and discards unsaved edits. A missing key
            // reads as "false", and only the exact text "true" checks a box.
            IConfiguration configuration = configurationManager["AssemblyBrowser"];
            flattenNamespacesCheckBox.Checked = configuration.GetProperty("FlattenNamespaces", "false") == "true";
            showInheritedMembersCheckBox.Checked = configuration.GetProperty("ShowInheritedMembers",
                "false") == "true";
            sideBySideVersioningCheckBox.Checked = configuration.GetProperty("SideBySideVersioning",
                "false") == "true";
            autoResolveCheckBox.Checked = configuration.GetProperty("AutoResolve", "false") == "true";
            string visibility = configuration.GetProperty("Visibility", "*");
            // A stored "*" selects the first item and "PublicOnly" the second. Any other stored
            // text leaves the current selection untouched.
            if (visibility == "*") {
                visibilityComboBox.SelectedIndex = 0;
            }
            else if (visibility == "PublicOnly") {
                visibilityComboBox.SelectedIndex = 1;
            }
        }

        public void Commit() {
            IConfiguration configuration = configurationManager["AssemblyBrowser"];
            // The third argument given to SetProperty is the same value that Cancel uses as its
            // GetProperty fallback for that key.
            configuration.SetProperty("FlattenNamespaces", flattenNamespacesCheckBox.Checked ? "true" :
"false", "false");
            configuration.SetProperty("ShowInheritedMembers", showInheritedMembersCheckBox.Checked ? "true" :
"false", "false");
            configuration.SetProperty("SideBySideVersioning", sideBySideVersioningCheckBox.Checked ? "true" :
"false", "false");
            configuration.SetProperty("AutoResolve", autoResolveCheckBox.Checked ? "true" : "false",
"false");
            // Indexes 0 and 1 follow the order in which OnParentChanged adds "All Items" and
            // "Public Items Only". With no selection (-1), the visibility setting is not written
            // at all.
            switch (visibilityComboBox.SelectedIndex) {
                case 0:
                    configuration.SetProperty("Visibility", "*", "*");
                    break;

                case 1:
                    configuration.SetProperty("Visibility", "PublicOnly", "*");
                    break;
            }
        }

        protected override void OnParentChanged(EventArgs e) {
            // Clearing first means each parent change rebuilds a fresh set of controls and rebinds
            // the fields to them, instead of adding duplicates.
            Controls.Clear();
            ClientSize = new Size(0x100, 240);
            autoResolveCheckBox = new CheckBox();
            autoResolveCheckBox.FlatStyle = FlatStyle.System;
            autoResolveCheckBox.Location = new Point(0, 0);
            // Rows are stacked 0x18 (24) pixels apart: the check boxes sit at y 0, 24, 48 and 72,
            // each 24 high, with the label and drop-down below them at y 107 and 104.
            autoResolveCheckBox.Size = new Size(250, 0x18);
            autoResolveCheckBox.Text = "&Automatically resolve assemblies";
            Controls.Add(autoResolveCheckBox);
            flattenNamespacesCheckBox = new CheckBox();
            flattenNamespacesCheckBox.FlatStyle = FlatStyle.System;
            flattenNamespacesCheckBox.Location = new Point(0, 0x18);
            flattenNamespacesCheckBox.Size = new Size(200, 0x18);
            flattenNamespacesCheckBox.Text = "Flatten &namespaces";
            Controls.Add(flattenNamespacesCheckBox);
            showInheritedMembersCheckBox = new CheckBox();
            showInheritedMembersCheckBox.FlatStyle = FlatStyle.System;
            showInheritedMembersCheckBox.Location = new Point(0, 0x30);
            showInheritedMembersCheckBox.Size = new Size(200, 0x18);
            showInheritedMembersCheckBox.Text = "Show &inherited members";
            Controls.Add(showInheritedMembersCheckBox);
            sideBySideVersioningCheckBox = new CheckBox();
            sideBySideVersioningCheckBox.FlatStyle = FlatStyle.System;
            sideBySideVersioningCheckBox.Location = new Point(0, 0x48);
            sideBySideVersioningCheckBox.Size = new Size(200, 0x18);
            sideBySideVersioningCheckBox.Text = "&Side-by-side versioning";
            Controls.Add(sideBySideVersioningCheckBox);
            Label label1 = new Label();
            label1.FlatStyle = FlatStyle.System;
            label1.Text = "&Visibility:";
            label1.Location = new Point(0, 0x6b);
            label1.Size = new Size(0x37, 0x10);
            Controls.Add(label1);
            visibilityComboBox = new ComboBox();
            // DropDownList restricts the box to the two listed items, so Commit only ever sees
            // SelectedIndex -1, 0 or 1.
            visibilityComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            visibilityComboBox.Location = new Point(60, 0x68);
            visibilityComboBox.Width = 0x7b;
            visibilityComboBox.Items.Add("All Items");
            visibilityComboBox.Items.Add("Public Items Only");
            Controls.Add(visibilityComboBox);
            // This runs only after every control exists, because Cancel writes to all of them.
            Cancel();
            base.OnParentChanged(e);
        }

        public string Title {
            get { return "Browser"; }
        }
    }
}
