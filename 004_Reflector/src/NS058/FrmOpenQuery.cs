/*
 * Modal dialog that lists saved queries, sorted by display text. The caller reads the outcome from
 * DialogResult: OK means open the selection, Yes means delete it after confirmation, and Cancel
 * means neither. GetSelectedQuery returns the chosen query or null. Open and Delete start disabled
 * and are enabled only while an item is selected.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Reflector;
using Reflector.PowerCommands.Configuration.Query;
using Reflector.Output;


namespace Reflector.NS058
{
    internal class FrmOpenQuery : Form
    {
        private IContainer components;
        private ListBox lstSavedQueries;
        private Button btnCancel;
        private Button btnOpen;
        private Button btnDelete;

        public FrmOpenQuery()
        {
            // Populate must run after InitializeComponent, because it fills the list and disables
            // buttons that InitializeComponent creates.
            this.InitializeComponent();
            this.Populate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.lstSavedQueries = new ListBox();
            this.btnCancel = new Button();
            this.btnOpen = new Button();
            this.btnDelete = new Button();
            this.SuspendLayout();
            // 
            // lstSavedQueries
            // 
            this.lstSavedQueries.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.lstSavedQueries.FormattingEnabled = true;
            this.lstSavedQueries.Location = new Point(13, 13);
            this.lstSavedQueries.Name = "lstSavedQueries";
            this.lstSavedQueries.Size = new Size(396, 303);
            this.lstSavedQueries.TabIndex = 0;
            this.lstSavedQueries.SelectedIndexChanged += new EventHandler(this.lstSavedQueries_SelectedIndexChanged);
            this.lstSavedQueries.DoubleClick += new EventHandler(this.lstSavedQueries_DoubleClick);
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new Point(335, 341);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(75, 23);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            // 
            // btnOpen
            // 
            this.btnOpen.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnOpen.Location = new Point(254, 341);
            this.btnOpen.Name = "btnOpen";
            this.btnOpen.Size = new Size(75, 23);
            this.btnOpen.TabIndex = 2;
            this.btnOpen.Text = "Open";
            this.btnOpen.UseVisualStyleBackColor = true;
            this.btnOpen.Click += new EventHandler(this.btnOpen_Click);
            // 
            // btnDelete
            // 
            this.btnDelete.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnDelete.Location = new Point(13, 341);
            this.btnDelete.Name = "btnDelete";
            this.btnDelete.Size = new Size(75, 23);
            this.btnDelete.TabIndex = 1;
            this.btnDelete.Text = "Delete";
            this.btnDelete.UseVisualStyleBackColor = true;
            this.btnDelete.Click += new EventHandler(this.btnDelete_Click);
            // 
            // FrmOpenQuery
            // 
            this.AcceptButton = this.btnOpen;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(422, 376);
            this.Controls.Add(this.btnDelete);
            this.Controls.Add(this.btnOpen);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.lstSavedQueries);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "OpenQueryForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Open Query";
            this.ResumeLayout(false);
        }

		private void btnCancel_Click(object sender, EventArgs e)
		{
			this.DialogResult = DialogResult.Cancel;
			this.Close();
		}

        public ReflectorQuery GetSelectedQuery()
        {
            // SelectedIndex is -1 when nothing is selected, and then null is returned.
            if (this.lstSavedQueries.SelectedIndex > -1)
            {
                return this.lstSavedQueries.Items[this.lstSavedQueries.SelectedIndex] as ReflectorQuery;
            }
            return null;
        }

        private void btnOpen_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        /// <summary>
        /// A double-click returns OK without checking the selection, so GetSelectedQuery can still
        /// return null afterwards.
        /// </summary>
        private void lstSavedQueries_DoubleClick(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void btnDelete_Click(object sender, EventArgs e)
        {
			// Yes is the delete signal, kept apart from the OK used for open. The query name is
			// read from the current selection, and the Delete button is enabled only while an item
			// is selected.
			if (MessageBox.Show( "Are you sure you want to delete the '" + this.GetSelectedQuery().Name + "' Query?", "Confirm Delete", MessageBoxButtons.YesNo, MessageBoxIcon.Question ) == DialogResult.Yes )
			{
				this.DialogResult = DialogResult.Yes;
				this.Close();
			}
        }

        private void lstSavedQueries_SelectedIndexChanged(object sender, EventArgs e)
        {
            this.btnOpen.Enabled = this.lstSavedQueries.SelectedIndex > -1;
            this.btnDelete.Enabled = this.lstSavedQueries.SelectedIndex > -1;
        }

        private void Populate()
        {
            this.lstSavedQueries.Items.Clear();
            foreach (ReflectorQuery instance in QueryCommandInitializer.GetQueries())
            {
                this.lstSavedQueries.Items.Add(instance);
            }
            // Sorted is turned on after the items are added, and the ListBox then orders them by
            // their ToString text.
            this.lstSavedQueries.Sorted = true;
            this.btnOpen.Enabled = false;
            this.btnDelete.Enabled = false;
        }
    }
}
