/*
 * Shows a dialog for editing one ReflectorQuery. Populate fills the controls from the query, and
 * Save runs the unique-name check before ApplyChanges writes the values back and the form closes
 * with OK. Cancel closes without touching the query. ConfigureForExport and ConfigureMenuOnly hide
 * some rows and move the remaining controls up to close the gap.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Reflector.Output;
using Reflector.PowerCommands.Configuration.Query;

namespace Reflector.NS058
{
    /// <summary>
    /// Edits the given ReflectorQuery in place. Control values are copied into it only when Save
    /// passes the unique-name check.
    /// </summary>
    internal class FrmSaveQuery : Form
    {
        /// <summary>
        /// This is the query being edited; ApplyChanges modifies it in place, and GetQuery returns
        /// this same object.
        /// </summary>
        private ReflectorQuery query;
        private IContainer components;
        private Button btnCancel;
        private Button btnSave;
        private Label lblName;
        private TextBox txtName;
        private Label lblLocation;
        private TextBox txtLocation;
        private Button btnBrowse;
        private Label lblQueryType;
        private Label lblOutputType;
        private ComboBox cboQueryType;
        private ComboBox cboOutputType;
        private CheckBox chkShowOnMenu;

        public FrmSaveQuery(ReflectorQuery query)
        {
            // InitializeComponent must run first, because Populate writes into the controls it
            // creates.
            InitializeComponent();
            this.query = query;
            this.Populate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.btnCancel = new Button();
            this.btnSave = new Button();
            this.lblName = new Label();
            this.txtName = new TextBox();
            this.lblLocation = new Label();
            this.txtLocation = new TextBox();
            this.btnBrowse = new Button();
            this.lblQueryType = new Label();
            this.lblOutputType = new Label();
            this.cboQueryType = new ComboBox();
            this.cboOutputType = new ComboBox();
            this.chkShowOnMenu = new CheckBox();
            base.SuspendLayout();
            this.btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new Point(0x15c, 0x92);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(0x4b, 0x17);
            this.btnCancel.TabIndex = 11;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            this.btnSave.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnSave.Location = new Point(0x10b, 0x92);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new Size(0x4b, 0x17);
            this.btnSave.TabIndex = 10;
            this.btnSave.Text = "Save";
            this.btnSave.UseVisualStyleBackColor = true;
            this.btnSave.Click += new EventHandler(this.btnSave_Click);
            this.lblName.AutoSize = true;
            this.lblName.Location = new Point(12, 0x10);
            this.lblName.Name = "lblName";
            this.lblName.Size = new Size(0x23, 13);
            this.lblName.TabIndex = 0;
            this.lblName.Text = "Name";
            this.txtName.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.txtName.Location = new Point(0x5b, 13);
            this.txtName.Name = "txtName";
            this.txtName.Size = new Size(0x14c, 20);
            this.txtName.TabIndex = 1;
            this.lblLocation.AutoSize = true;
            this.lblLocation.Location = new Point(12, 0x2a);
            this.lblLocation.Name = "lblLocation";
            this.lblLocation.Size = new Size(0x30, 13);
            this.lblLocation.TabIndex = 2;
            this.lblLocation.Text = "Location";
            this.txtLocation.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.txtLocation.Location = new Point(0x5b, 0x27);
            this.txtLocation.Name = "txtLocation";
            this.txtLocation.Size = new Size(0x12a, 20);
            this.txtLocation.TabIndex = 3;
            this.btnBrowse.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnBrowse.Location = new Point(0x18b, 0x25);
            this.btnBrowse.Name = "btnBrowse";
            this.btnBrowse.Size = new Size(0x1c, 0x17);
            this.btnBrowse.TabIndex = 4;
            this.btnBrowse.Text = "...";
            this.btnBrowse.UseVisualStyleBackColor = true;
            this.btnBrowse.Click += new EventHandler(this.btnBrowse_Click);
            this.lblQueryType.AutoSize = true;
            this.lblQueryType.Location = new Point(12, 0x44);
            this.lblQueryType.Name = "lblQueryType";
            this.lblQueryType.Size = new Size(0x3e, 13);
            this.lblQueryType.TabIndex = 5;
            this.lblQueryType.Text = "Query Type";
            this.lblOutputType.AutoSize = true;
            this.lblOutputType.Location = new Point(12, 0x5f);
            this.lblOutputType.Name = "lblOutputType";
            this.lblOutputType.Size = new Size(0x42, 13);
            this.lblOutputType.TabIndex = 7;
            this.lblOutputType.Text = "Output Type";
            this.cboQueryType.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.cboQueryType.FormattingEnabled = true;
            this.cboQueryType.Items.AddRange(new object[] { "Assembly Manager", "Assembly", "Assembly Reference", "Module Reference", "Module", "Resource", "Type", "Field", "Method", "Event", "Property" });
            this.cboQueryType.Location = new Point(0x5b, 0x41);
            this.cboQueryType.Name = "cboQueryType";
            this.cboQueryType.Size = new Size(0x110, 0x15);
            this.cboQueryType.TabIndex = 6;
            this.cboOutputType.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.cboOutputType.FormattingEnabled = true;
            this.cboOutputType.Items.AddRange(new object[] { "Linked List View", "Output Window", "Text File" });
            this.cboOutputType.Location = new Point(0x5b, 0x5c);
            this.cboOutputType.Name = "cboOutputType";
            this.cboOutputType.Size = new Size(0x110, 0x15);
            this.cboOutputType.TabIndex = 8;
            this.chkShowOnMenu.AutoSize = true;
            this.chkShowOnMenu.CheckAlign = ContentAlignment.MiddleRight;
            this.chkShowOnMenu.Location = new Point(12, 0x77);
            this.chkShowOnMenu.Name = "chkShowOnMenu";
            this.chkShowOnMenu.Size = new Size(0x68, 0x11);
            this.chkShowOnMenu.TabIndex = 9;
            this.chkShowOnMenu.Text = "Show on Menu?";
            this.chkShowOnMenu.UseVisualStyleBackColor = true;
            base.AcceptButton = this.btnSave;
            base.AutoScaleDimensions = new SizeF(6f, 13f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.CancelButton = this.btnCancel;
            base.ClientSize = new Size(0x1b3, 0xb5);
            base.Controls.Add(this.chkShowOnMenu);
            base.Controls.Add(this.cboOutputType);
            base.Controls.Add(this.cboQueryType);
            base.Controls.Add(this.lblOutputType);
            base.Controls.Add(this.lblQueryType);
            base.Controls.Add(this.btnBrowse);
            base.Controls.Add(this.txtLocation);
            base.Controls.Add(this.lblLocation);
            base.Controls.Add(this.txtName);
            base.Controls.Add(this.lblName);
            base.Controls.Add(this.btnSave);
            base.Controls.Add(this.btnCancel);
            base.MaximizeBox = false;
            base.MinimizeBox = false;
            base.Name = "SaveQueryForm";
            base.ShowIcon = false;
            base.ShowInTaskbar = false;
            base.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Save Query";
            base.ResumeLayout(false);
            base.PerformLayout();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // The query is left untouched; because the form's CancelButton is this button, the Esc
            // key also ends here.
            base.DialogResult = DialogResult.Cancel;
            base.Close();
        }

        private void btnBrowse_Click(object sender, EventArgs e)
        {
            FolderBrowserDialog dialog = new FolderBrowserDialog();
            // The browser starts at the stored location only when that folder exists. The chosen
            // path goes into the text box and reaches the query only on a successful Save.
            if ((this.query.Location != null) && Directory.Exists(this.query.Location))
            {
                dialog.SelectedPath = this.query.Location;
            }
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                this.txtLocation.Text = dialog.SelectedPath;
            }
        }

        /// <summary>
        /// Returns the object passed to the constructor, which carries the edits only if Save
        /// succeeded.
        /// </summary>
        public ReflectorQuery GetQuery() { return this.query; }
        public void ConfigureForExport()
        {
            // Hides the location row and moves each row below it up 0x19 (25) pixels. The form
            // then shrinks by the same 25 pixels, and the bottom-anchored buttons follow that
            // change.
            this.lblLocation.Visible = false;
            this.txtLocation.Visible = false;
            this.btnBrowse.Visible = false;
            this.Text = "Export Query";
            this.btnSave.Text = "Export";
            this.chkShowOnMenu.Location = new Point(this.chkShowOnMenu.Location.X, this.chkShowOnMenu.Location.Y - 0x19);
            this.lblQueryType.Location = new Point(this.lblQueryType.Location.X, this.lblQueryType.Location.Y - 0x19);
            this.cboQueryType.Location = new Point(this.cboQueryType.Location.X, this.cboQueryType.Location.Y - 0x19);
            this.lblOutputType.Location = new Point(this.lblOutputType.Location.X, this.lblOutputType.Location.Y - 0x19);
            this.cboOutputType.Location = new Point(this.cboOutputType.Location.X, this.cboOutputType.Location.Y - 0x19);
            this.btnSave.Text = "OK";
            this.btnSave.Location = new Point(this.btnSave.Location.X, this.btnSave.Location.Y);
            this.btnCancel.Location = new Point(this.btnCancel.Location.X, this.btnCancel.Location.Y);
            base.Height -= 0x19;
        }

        public void ConfigureMenuOnly()
        {
            // Hides the name, location and menu rows and moves both type rows up 0x37 (55) pixels.
            // For example, the query-type label goes from y 0x44 (68) to 13, where the top row
            // sat, and the form shrinks by 55 pixels.
            this.Text = "Query Configuration";
            this.lblName.Visible = false;
            this.lblLocation.Visible = false;
            this.txtName.Visible = false;
            this.txtLocation.Visible = false;
            this.btnBrowse.Visible = false;
            this.chkShowOnMenu.Visible = false;
            this.lblQueryType.Location = new Point(this.lblQueryType.Location.X, this.lblQueryType.Location.Y - 0x37);
            this.cboQueryType.Location = new Point(this.cboQueryType.Location.X, this.cboQueryType.Location.Y - 0x37);
            this.lblOutputType.Location = new Point(this.lblOutputType.Location.X, this.lblOutputType.Location.Y - 0x37);
            this.cboOutputType.Location = new Point(this.cboOutputType.Location.X, this.cboOutputType.Location.Y - 0x37);
            this.btnSave.Text = "OK";
            this.btnSave.Location = new Point(this.btnSave.Location.X, this.btnSave.Location.Y);
            this.btnCancel.Location = new Point(this.btnCancel.Location.X, this.btnCancel.Location.Y);
            base.Height -= 0x37;
        }

        private void UpdateDllPath()
        {
            // Runs only when the name changed. It deletes the old file, if one exists, and builds
            // a new path from the current location text and name text.
            if (this.query.Name != this.txtName.Text)
            {
                if (File.Exists(this.query.DllPath))
                {
                    File.Delete(this.query.DllPath);
                }
                this.query.DllPath = ReflectorQuery.CreateDllPath(this.txtLocation.Text, this.txtName.Text);
            }
        }
        private bool ValidateUniqueName()
        {
            ReflectorQuery existing = QueryCommandInitializer.GetQueryByName(this.txtName.Text);
            // A match counts as a duplicate only when it is a different query, so a query found
            // under its own unchanged name passes.
            if ((existing != null) && (existing.IndexAsInt32 != this.query.IndexAsInt32))
            {
                MessageBox.Show("Please choose another name for the query.  Query names need to be unique.", "Duplicate Query Name", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }
            return true;
        }
        private void ApplyChanges()
        {
            // UpdateDllPath must run before Name is overwritten, because it compares the old Name
            // with the text box to decide whether the path changes.
            this.UpdateDllPath();
            this.query.Name = this.txtName.Text;
            this.query.Location = this.txtLocation.Text;
            // SelectedIndex is -1 when nothing is selected, for example when Populate found no
            // matching item, and then the stored value is kept.
            this.query.QueryType = (this.cboQueryType.SelectedIndex >= 0) ? this.cboQueryType.Items[this.cboQueryType.SelectedIndex].ToString() : this.query.QueryType;
            this.query.OutputType = (this.cboOutputType.SelectedIndex >= 0) ? this.cboOutputType.Items[this.cboOutputType.SelectedIndex].ToString() : this.query.OutputType;
            // Stored as the string "True" or "False", which Populate reads back with bool.Parse.
            this.query.ShowOnMenu = this.chkShowOnMenu.Checked.ToString();
        }
        private void btnSave_Click(object sender, EventArgs e)
        {
            // If the check fails, the dialog stays open and the query is not changed.
            if (this.ValidateUniqueName())
            {
                this.ApplyChanges();
                base.DialogResult = DialogResult.OK;
                base.Close();
            }
        }

        private void Populate()
        {
            // Names listed in KnownQueryNames are shown as "New Query", so saving without editing
            // stores that name rather than the known one.
            this.txtName.Text = ReflectorQuery.KnownQueryNames.Contains(this.query.Name) ? "New Query" : this.query.Name;
            this.txtLocation.Text = this.query.Location;
            // IndexOf returns -1 for a value not in the list, which leaves the box with no
            // selection; ApplyChanges then keeps the stored value.
            this.cboQueryType.SelectedIndex = this.cboQueryType.Items.IndexOf(this.query.QueryType);
            this.cboOutputType.SelectedIndex = this.cboOutputType.Items.IndexOf(this.query.OutputType);
            // bool.Parse throws on null or on any text other than "True" or "False", in any letter
            // case, with surrounding whitespace allowed.
            this.chkShowOnMenu.Checked = bool.Parse(this.query.ShowOnMenu);
        }
    }
}
