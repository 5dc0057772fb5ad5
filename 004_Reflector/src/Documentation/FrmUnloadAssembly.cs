/*
 * Shows every assembly the assembly manager has loaded as a row with a check box, and hands the
 * checked ones back after the dialog closes. The constructor fills the rows and stores each
 * assembly in its row's Tag. GetSelectedAssemblies later reads back the Tags of the checked rows.
 * The OK and Cancel buttons only set DialogResult, so the caller must test that result before
 * asking for the selection.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using Reflector.CodeModel;

namespace Reflector.Documentation
{
	/// <summary>
	/// File > Close: lists the loaded assemblies with a check box each; the checked ones are
	/// returned for the caller to unload.
	/// </summary>
	internal sealed class FrmUnloadAssembly : FormBase
	{
		private ListView list = new ListView();

		public FrmUnloadAssembly(IAssemblyManager assemblyManager)
		{
			this.Text = "Close Assembly";
			this.ClientSize = new Size(430, 258);

			Label label = new Label();
			label.FlatStyle = FlatStyle.System;
			label.Location = new Point(8, 8);
			label.Size = new Size(300, 16);
			label.Text = "Select the assemblies to close:";
			this.Controls.Add(label);

			this.list.Location = new Point(8, 24);
			this.list.Size = new Size(326, 226);
			this.list.View = View.Details;
			this.list.CheckBoxes = true;
			this.list.FullRowSelect = true;
			this.list.TabIndex = 0;
			this.list.Columns.Add("Name", 140, HorizontalAlignment.Left);
			this.list.Columns.Add("Location", 400, HorizontalAlignment.Left);
			for (int i = 0; i < assemblyManager.Assemblies.Count; i++)
			{
				IAssembly assembly = assemblyManager.Assemblies[i];
				ListViewItem item = new ListViewItem(assembly.Name);
				item.SubItems.Add(assembly.Location);
				// Keeping the assembly object itself in Tag lets the selection map back to
				// assemblies without matching on name or location.
				item.Tag = assembly;
				this.list.Items.Add(item);
			}
			this.Controls.Add(this.list);

			Button okButton = new Button();
			okButton.FlatStyle = FlatStyle.System;
			okButton.Location = new Point(346, 24);
			okButton.Size = new Size(75, 23);
			okButton.Text = "&Close";
			okButton.TabIndex = 1;
			// A button with a DialogResult closes the modal form when clicked and makes ShowDialog
			// return that value.
			okButton.DialogResult = DialogResult.OK;
			this.Controls.Add(okButton);
			this.AcceptButton = okButton;

			Button cancelButton = new Button();
			cancelButton.FlatStyle = FlatStyle.System;
			cancelButton.Location = new Point(346, 56);
			cancelButton.Size = new Size(75, 23);
			cancelButton.Text = "Cancel";
			cancelButton.TabIndex = 2;
			cancelButton.DialogResult = DialogResult.Cancel;
			this.Controls.Add(cancelButton);
			this.CancelButton = cancelButton;
		}

		/// <summary>
		/// A copy, so the caller may unload while it walks the result.
		/// </summary>
		public IAssembly[] GetSelectedAssemblies()
		{
			ArrayList selected = new ArrayList();
			foreach (ListViewItem item in this.list.Items)
			{
				if (item.Checked)
				{
					selected.Add(item.Tag);
				}
			}
			// ToArray with the element type builds a typed IAssembly array. When no row is checked
			// it returns an empty array, not null.
			return (IAssembly[])selected.ToArray(typeof(IAssembly));
		}
	}
}
