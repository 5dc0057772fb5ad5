/*
 * Builds a modal prompt in code that asks for the location of one referenced assembly. The caller
 * sets the question with SetAssemblyName and a starting path with SetLocation, shows the dialog,
 * and reads GetLocation when it returns OK; Skip returns Cancel. The browse button opens a file
 * dialog seeded from the typed path and writes the chosen file back into the box.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Reflector.Common;

namespace Reflector.Documentation
{
	/// <summary>
	/// Asks where a referenced assembly is when the resolver cannot find it: the location can be
	/// typed or picked with a file dialog.
	/// </summary>
	internal sealed class FrmAssemblyFileSelector : FormBase
	{
		private Label questionLabel = new Label();
		private TextBox locationBox = new TextBox();

		public FrmAssemblyFileSelector()
		{
			this.Text = "Resolve Assembly";
			this.ClientSize = new Size(420, 110);

			this.questionLabel.FlatStyle = FlatStyle.System;
			this.questionLabel.Location = new Point(8, 8);
			this.questionLabel.Size = new Size(404, 32);
			this.Controls.Add(this.questionLabel);

			this.locationBox.Location = new Point(8, 46);
			this.locationBox.Size = new Size(370, 21);
			this.locationBox.TabIndex = 0;
			this.Controls.Add(this.locationBox);

			Button browseButton = new Button();
			browseButton.FlatStyle = FlatStyle.System;
			browseButton.Location = new Point(384, 45);
			browseButton.Size = new Size(28, 23);
			browseButton.Text = "...";
			browseButton.TabIndex = 1;
			browseButton.Click += new EventHandler(this.BrowseButton_Click);
			this.Controls.Add(browseButton);

			Button okButton = new Button();
			okButton.FlatStyle = FlatStyle.System;
			okButton.Location = new Point(256, 80);
			okButton.Size = new Size(75, 23);
			okButton.Text = "OK";
			okButton.TabIndex = 2;
			okButton.DialogResult = DialogResult.OK;
			this.Controls.Add(okButton);
			this.AcceptButton = okButton;

			Button cancelButton = new Button();
			cancelButton.FlatStyle = FlatStyle.System;
			cancelButton.Location = new Point(337, 80);
			cancelButton.Size = new Size(75, 23);
			cancelButton.Text = "Skip";
			cancelButton.TabIndex = 3;
			cancelButton.DialogResult = DialogResult.Cancel;
			this.Controls.Add(cancelButton);
			this.CancelButton = cancelButton;
		}

		public void SetAssemblyName(string assemblyName)
		{
			this.questionLabel.Text = "Where is assembly '" + assemblyName + "'?";
		}

		public void SetLocation(string location)
		{
			// A null location shows an empty box instead of failing.
			this.locationBox.Text = (location == null) ? string.Empty : location;
		}

		/// <summary>
		/// Returns the text exactly as typed. Environment variables are expanded only when seeding
		/// the browse dialog, not here.
		/// </summary>
		public string GetLocation()
		{
			return this.locationBox.Text;
		}

		private void BrowseButton_Click(object sender, EventArgs e)
		{
			OpenFileDialog dialog = new OpenFileDialog();
			dialog.Title = "Find Assembly";
			// The filter comes from the string resources, and StringTable returns null when that
			// key is missing.
			dialog.Filter = StringTable.GetString("AssemblyFilter");
			try
			{
				// Environment variables in the typed path are expanded so the dialog opens in the
				// real folder. An empty box leaves the dialog's defaults in place.
				string location = Environment.ExpandEnvironmentVariables(this.locationBox.Text);
				if (location.Length != 0)
				{
					// A path with illegal characters makes the Path calls throw ArgumentException.
					// That exception is caught, so the dialog still opens, just without a starting
					// point.
					dialog.InitialDirectory = Path.GetDirectoryName(location);
					dialog.FileName = Path.GetFileName(location);
				}
			}
			catch (ArgumentException)
			{
			}
			if (dialog.ShowDialog(this) == DialogResult.OK)
			{
				// Only OK in the file dialog changes the box; cancelling keeps the typed text.
				this.locationBox.Text = dialog.FileName;
			}
		}
	}
}
