/*
 * Builds a fixed notice dialog in code. It shows an image, a message saying the Visual Studio
 * add-in will be available at the next start, and a single OK button.
 */
namespace Reflector.Documentation {
	using System;
	using System.Drawing;
	using System.Windows.Forms;
	using Reflector.Common;

	/// <summary>
	/// Shown after the integration dialog when the number of installed Visual Studio add-ins went
	/// up.
	/// </summary>
	internal class FrmAddinInstalled : FormBase {

		public FrmAddinInstalled() {
			Label iconLabel = new Label();
			iconLabel.Location = new Point(12, 9);
			iconLabel.Size = new Size(66, 64);
			// The image is read from a resource stream embedded in the assembly that defines
			// BrowserImages.
			iconLabel.Image = new Bitmap(typeof(BrowserImages).Assembly.GetManifestResourceStream("Reflector.Application.UserInterface.about_48.png"));
			Label summaryLabel = new Label();
			summaryLabel.FlatStyle = FlatStyle.System;
			summaryLabel.Location = new Point(98, 18);
			summaryLabel.Size = new Size(385, 55);
			summaryLabel.Text = "The .NET Reflector Visual Studio add-in has been installed. It is available the next time Visual Studio starts.";
			Button okButton = new Button();
			// Anchored to the right and bottom so the button keeps its corner position if the
			// form's size changes.
			okButton.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
			okButton.FlatStyle = FlatStyle.System;
			okButton.Location = new Point(408, 77);
			okButton.Size = new Size(75, 23);
			okButton.TabIndex = 0;
			okButton.Text = "OK";
			okButton.DialogResult = DialogResult.OK;
			this.ClientSize = new Size(495, 112);
			this.Controls.Add(iconLabel);
			this.Controls.Add(summaryLabel);
			this.Controls.Add(okButton);
			// OK serves as both the accept and the cancel button, so Enter and Escape both close
			// the dialog with the OK result.
			this.AcceptButton = okButton;
			this.CancelButton = okButton;
			this.Text = "Visual Studio has been modified";
		}
	}
}
