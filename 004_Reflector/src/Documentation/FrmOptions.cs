using System;
using System.Drawing;
using System.Windows.Forms;
using Reflector;

namespace Reflector.Documentation
{
	/// <summary>
	/// The options dialog: the page titles on the left, the selected page on the right. Every page
	/// that is a control is parented here when the dialog is made, so each builds its controls and
	/// loads its settings; the caller then applies them with Commit or drops edits with Cancel.
	/// </summary>
	internal sealed class FrmOptions : FormBase
	{
		private IPropertyPageCollection pages;
		private ListBox titleList = new ListBox();
		private Panel pagePanel = new Panel();

		public FrmOptions(IPropertyPageCollection pages)
		{
			this.pages = pages;
			this.Text = "Options";
			this.ClientSize = new Size(408, 292);

			this.titleList.Location = new Point(8, 8);
			this.titleList.Size = new Size(120, 244);
			this.titleList.IntegralHeight = false;
			this.titleList.TabIndex = 0;
			this.titleList.SelectedIndexChanged += new EventHandler(this.TitleList_SelectedIndexChanged);
			this.Controls.Add(this.titleList);

			this.pagePanel.Location = new Point(140, 8);
			this.pagePanel.Size = new Size(260, 244);
			this.pagePanel.TabIndex = 1;
			this.Controls.Add(this.pagePanel);

			Button okButton = new Button();
			okButton.FlatStyle = FlatStyle.System;
			okButton.Location = new Point(244, 262);
			okButton.Size = new Size(75, 23);
			okButton.Text = "OK";
			okButton.TabIndex = 2;
			okButton.DialogResult = DialogResult.OK;
			this.Controls.Add(okButton);
			this.AcceptButton = okButton;

			Button cancelButton = new Button();
			cancelButton.FlatStyle = FlatStyle.System;
			cancelButton.Location = new Point(325, 262);
			cancelButton.Size = new Size(75, 23);
			cancelButton.Text = "Cancel";
			cancelButton.TabIndex = 3;
			cancelButton.DialogResult = DialogResult.Cancel;
			this.Controls.Add(cancelButton);
			this.CancelButton = cancelButton;

			foreach (IPropertyPage page in pages)
			{
				this.titleList.Items.Add(page.Title);
				Control control = page as Control;
				if (control != null)
				{
					control.Visible = false;
					control.Location = new Point(0, 0);
					this.pagePanel.Controls.Add(control);
				}
			}
			if (this.titleList.Items.Count != 0)
			{
				this.titleList.SelectedIndex = 0;
			}
		}

		/// <summary>
		/// Applies every page's edits to the configuration.
		/// </summary>
		public void Commit()
		{
			foreach (IPropertyPage page in this.pages)
			{
				page.Commit();
			}
		}

		/// <summary>
		/// Reloads every page from the configuration, dropping its edits.
		/// </summary>
		public void Cancel()
		{
			foreach (IPropertyPage page in this.pages)
			{
				page.Cancel();
			}
		}

		/// <summary>
		/// The pages belong to the page manager and are shown again by the next dialog, so they
		/// are taken out before the dialog's controls are disposed.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				this.pagePanel.Controls.Clear();
			}
			base.Dispose(disposing);
		}

		private void TitleList_SelectedIndexChanged(object sender, EventArgs e)
		{
			for (int i = 0; i < this.pages.Count; i++)
			{
				Control control = this.pages[i] as Control;
				if (control != null)
				{
					control.Visible = i == this.titleList.SelectedIndex;
				}
			}
		}
	}
}
