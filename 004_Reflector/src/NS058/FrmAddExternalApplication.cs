/*
 * Dialog that collects an external application's path and a friendly name. OK and Cancel set
 * DialogResult and close the form, and the caller then reads the two texts through the getters and
 * can check HasValidInput.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Reflector.NS058 {

	internal class FrmAddExternalApplication : Form {

		private IContainer components;
		private Label label1;
		private TextBox txtApplicationPath;
		private Button btnBrowse;
		private TextBox txtFriendlyName;
		private Label label2;
		private Button btnCancel;
		private Button btnOK;

		public FrmAddExternalApplication() {
			this.InitializeComponent();
		}

		protected override void Dispose(bool disposing) {
			if (disposing && (this.components != null)) {
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Tab order runs path, browse, name, OK, Cancel, and Enter and Escape are mapped to OK and
		/// Cancel.
		/// </summary>
		private void InitializeComponent() {
			this.label1 = new Label();
			this.txtApplicationPath = new TextBox();
			this.btnBrowse = new Button();
			this.txtFriendlyName = new TextBox();
			this.label2 = new Label();
			this.btnCancel = new Button();
			this.btnOK = new Button();
			base.SuspendLayout();
			this.label1.AutoSize = true;
			this.label1.Location = new Point(12, 0x10);
			this.label1.Name = "label1";
			this.label1.Size = new Size(0x56, 13);
			this.label1.TabIndex = 0;
			this.label1.Text = "Application path:";
			this.txtApplicationPath.Location = new Point(0x7c, 13);
			this.txtApplicationPath.Name = "txtApplicationPath";
			this.txtApplicationPath.Size = new Size(0x103, 20);
			this.txtApplicationPath.TabIndex = 1;
			this.btnBrowse.Location = new Point(0x185, 11);
			this.btnBrowse.Name = "btnBrowse";
			this.btnBrowse.Size = new Size(0x1f, 0x17);
			this.btnBrowse.TabIndex = 2;
			this.btnBrowse.Text = "...";
			this.btnBrowse.UseVisualStyleBackColor = true;
			this.btnBrowse.Click += new EventHandler(this.btnBrowse_Click);
			this.txtFriendlyName.Location = new Point(0x7c, 0x2d);
			this.txtFriendlyName.Name = "txtFriendlyName";
			this.txtFriendlyName.Size = new Size(0x128, 20);
			this.txtFriendlyName.TabIndex = 4;
			this.label2.AutoSize = true;
			this.label2.Location = new Point(12, 0x30);
			this.label2.Name = "label2";
			this.label2.Size = new Size(0x4b, 13);
			this.label2.TabIndex = 3;
			this.label2.Text = "Friendly name:";
			this.btnCancel.Location = new Point(0x159, 0x56);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new Size(0x4b, 0x17);
			this.btnCancel.TabIndex = 6;
			this.btnCancel.Text = "Cancel";
			this.btnCancel.UseVisualStyleBackColor = true;
			this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
			this.btnOK.Location = new Point(0x103, 0x56);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new Size(0x4b, 0x17);
			this.btnOK.TabIndex = 5;
			this.btnOK.Text = "OK";
			this.btnOK.UseVisualStyleBackColor = true;
			this.btnOK.Click += new EventHandler(this.btnOK_Click);
			base.AcceptButton = this.btnOK;
			base.AutoScaleDimensions = new SizeF(6f, 13f);
			base.AutoScaleMode = AutoScaleMode.Font;
			base.CancelButton = this.btnCancel;
			base.ClientSize = new Size(0x1af, 0x73);
			base.Controls.Add(this.btnOK);
			base.Controls.Add(this.btnCancel);
			base.Controls.Add(this.txtFriendlyName);
			base.Controls.Add(this.label2);
			base.Controls.Add(this.btnBrowse);
			base.Controls.Add(this.txtApplicationPath);
			base.Controls.Add(this.label1);
			base.FormBorderStyle = FormBorderStyle.FixedDialog;
			base.MaximizeBox = false;
			base.MinimizeBox = false;
			base.Name = "AddExternalApplicationDialog";
			base.ShowIcon = false;
			base.ShowInTaskbar = false;
			this.Text = "Add External Application";
			base.ResumeLayout(false);
			base.PerformLayout();
		}

		public string GetFriendlyName() {
			return this.txtFriendlyName.Text;
		}

		/// <summary>
		/// True only when both the path and the friendly name are non-empty; whitespace alone
		/// counts as input.
		/// </summary>
		public bool HasValidInput() {
			return (!string.IsNullOrEmpty(this.GetApplicationPath()) && !string.IsNullOrEmpty(this.GetFriendlyName()));
		}

		public string GetApplicationPath() {
			return this.txtApplicationPath.Text;
		}

		private void btnOK_Click(object sender, EventArgs e) {
			base.DialogResult = DialogResult.OK;
			base.Close();
		}

		private void btnCancel_Click(object sender, EventArgs e) {
			base.DialogResult = DialogResult.Cancel;
			base.Close();
		}

		/// <summary>
		/// Cancelling the file dialog leaves the current path text unchanged.
		/// </summary>
		private void btnBrowse_Click(object sender, EventArgs e) {
			OpenFileDialog dialog = new OpenFileDialog();
			if (dialog.ShowDialog() == DialogResult.OK) {
				this.txtApplicationPath.Text = dialog.FileName;
			}
		}
	}
}
