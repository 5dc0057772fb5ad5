/*
 * Small informational dialog that shows an icon and a fixed message. Its only action is the OK
 * button, which closes the form.
 */
namespace Reflector.Documentation {
	using System;
	using System.Windows.Forms;
	using System.ComponentModel;
	using System.Drawing;
	using System.Reflection;
	using Reflector.Common;
	
	internal class FrmAddinNotInstalled : FormBase {
		
		private Button okButton;
		private IContainer components;
		private Label iconLabel;
		private Label summaryLabel;
		
		public FrmAddinNotInstalled() {
			this.InitializeComponent();
			// The icon image is read from a resource stream embedded in the assembly that defines
			// BrowserImages.
			this.iconLabel.Image = new Bitmap(typeof(BrowserImages).Assembly.GetManifestResourceStream("Reflector.Application.UserInterface.about_48.png"));
		}
		
		protected override void Dispose(bool disposing) {
			if (disposing) {
				if (this.components != null) {
					this.components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent() {
			this.okButton = new Button();
			this.iconLabel = new Label();
			this.summaryLabel = new Label();
			this.SuspendLayout();
			this.okButton.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
			this.okButton.FlatStyle = FlatStyle.System;
			this.okButton.Location = new Point(408, 77);
			this.okButton.Name = "m_Button_Ok";
			this.okButton.Size = new Size(75, 23);
			this.okButton.TabIndex = 4;
			this.okButton.Text = "OK";
			this.okButton.Click += new EventHandler(this.OnOkClick);
			this.iconLabel.Location = new Point(12, 9);
			this.iconLabel.Name = "m_Label_Infobubble";
			this.iconLabel.Size = new Size(66, 64);
			this.iconLabel.TabIndex = 11;
			this.summaryLabel.FlatStyle = FlatStyle.System;
			this.summaryLabel.Location = new Point(98, 18);
			this.summaryLabel.Name = "m_Label_Summary";
			this.summaryLabel.Size = new Size(385, 55);
			this.summaryLabel.TabIndex = 9;
			this.summaryLabel.Text = "If you want to install the .NET Reflector Visual Studio add-in later, choose \"Visual Studio and Windows Explorer Integration\" from the Tools menu.";
			this.ClientSize = new Size(495, 112);
			this.Controls.Add(this.iconLabel);
			this.Controls.Add(this.summaryLabel);
			this.Controls.Add(this.okButton);
			this.Name = "AddinNotInstalledForm";
			this.Text = "Visual Studio has not been modified";
			this.ResumeLayout(false);
		}
		
		private void OnOkClick(object sender, System.EventArgs e) {
			this.Close();
		}
	}
}
