/*
 * Builds the dialog entirely in code, with a list of NamePair entries on the left and a column of
 * buttons on the right. The constructor fills the list from the configuration, and Add or Remove
 * change the entries and then refill the list through Populate. Open, a double-click or Enter
 * close the dialog with OK only when an entry is selected. The caller then reads the choice
 * through GetSelectedItem or GetApplication.
 */
namespace Reflector.NS057
{
    using Reflector.NS058;
    using Reflector.OpenWith;
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// Picks the external application to open an item with. The list is the configuration's own
    /// entry list, so Add and Remove edit it in place; the caller saves it on OK.
    /// </summary>
    internal class FrmOpenWith : Form
    {
        private OpenWithConfiguration configuration;
        private ListBox lstApplications = new ListBox();
        private Button btnAdd = new Button();
        private Button btnRemove = new Button();
        private Button btnOpen = new Button();
        private Button btnCancel = new Button();

        public FrmOpenWith(OpenWithConfiguration configuration)
        {
            this.configuration = configuration;
            this.Text = "Open With";
            this.ClientSize = new Size(360, 240);
            this.MinimizeBox = false;
            this.MaximizeBox = false;
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.lstApplications.SetBounds(12, 12, 250, 216);
            // Anchoring on all four sides lets the list grow with the form, while the buttons,
            // anchored top-right, keep their distance from the right edge.
            this.lstApplications.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.lstApplications.DoubleClick += new EventHandler(this.OnOpen);
            // Open, Add and Remove sit 29 pixels apart (12, 41, 70) and are 23 high, leaving
            // 6-pixel gaps; Cancel at 205 ends at 228, level with the list's bottom (12 + 216).
            this.AddButton(this.btnOpen, "Open", 12, new EventHandler(this.OnOpen));
            this.AddButton(this.btnAdd, "Add...", 41, new EventHandler(this.OnAdd));
            this.AddButton(this.btnRemove, "Remove", 70, new EventHandler(this.OnRemove));
            // Cancel needs no click handler, because a button's DialogResult closes a modal form
            // with that result by itself.
            this.AddButton(this.btnCancel, "Cancel", 205, null);
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.Controls.Add(this.lstApplications);
            // Enter clicks Open and so runs OnOpen; Escape presses Cancel.
            this.AcceptButton = this.btnOpen;
            this.CancelButton = this.btnCancel;
            this.Populate();
        }

        private void AddButton(Button button, string text, int top, EventHandler handler)
        {
            button.Text = text;
            // Every button shares the column at x 273, just right of the list's right edge at 262
            // (12 + 250).
            button.SetBounds(273, top, 75, 23);
            button.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            if (handler != null)
            {
                button.Click += handler;
            }
            this.Controls.Add(button);
        }

        private void Populate()
        {
            // Clearing first keeps the list from showing duplicates when Populate runs again after
            // Add or Remove.
            this.lstApplications.Items.Clear();
            foreach (NamePair entry in this.configuration.GetEntries())
            {
                this.lstApplications.Items.Add(entry);
            }
        }

        private void OnAdd(object sender, EventArgs e)
        {
            using (FrmAddExternalApplication dialog = new FrmAddExternalApplication())
            {
                // An entry is added only when the user confirms and the input passes
                // HasValidInput; otherwise nothing changes.
                if ((dialog.ShowDialog(this) == DialogResult.OK) && dialog.HasValidInput())
                {
                    NamePair entry = new NamePair();
                    entry.SetLeftPart(dialog.GetFriendlyName());
                    entry.SetRightPart(dialog.GetApplicationPath());
                    this.configuration.GetEntries().Add(entry);
                    this.Populate();
                    // The selection is set after the refill, because Populate clears the list and
                    // would drop it.
                    this.lstApplications.SelectedItem = entry;
                }
            }
        }

        private void OnRemove(object sender, EventArgs e)
        {
            NamePair entry = this.GetSelectedItem();
            // With nothing selected, Remove leaves the entries unchanged.
            if (entry != null)
            {
                this.configuration.GetEntries().Remove(entry);
                this.Populate();
            }
        }

        private void OnOpen(object sender, EventArgs e)
        {
            // Without a selection the dialog stays open, so an OK result always comes with a
            // selected entry.
            if (this.GetSelectedItem() != null)
            {
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
        }

        public NamePair GetSelectedItem()
        {
            // The as cast gives null both when nothing is selected and when the selected item is
            // not a NamePair.
            return this.lstApplications.SelectedItem as NamePair;
        }

        /// <summary>
        /// The path of the selected application, or null when none is selected.
        /// </summary>
        public string GetApplication()
        {
            NamePair entry = this.GetSelectedItem();
            return (entry != null) ? entry.GetRightPart() : null;
        }
    }
}
