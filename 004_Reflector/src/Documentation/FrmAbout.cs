using System;
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;
using Reflector.Common;

namespace Reflector.Documentation
{
	internal sealed class FrmAbout : FormBase
	{
		public FrmAbout()
		{
			this.Text = "About";
			this.ClientSize = new System.Drawing.Size(310, 240);
			Assembly assembly = this.GetType().Assembly;
			string title = (assembly.GetCustomAttributes(typeof(AssemblyTitleAttribute), false)[0] as AssemblyTitleAttribute).Title;
			string version = (assembly.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)[0] as AssemblyInformationalVersionAttribute).InformationalVersion;
			string caption = string.Format(CultureInfo.InvariantCulture, "{0}, Version {1}", title, version);

			PictureBox pictureBox = new PictureBox
			{
				Location = new System.Drawing.Point(5, 5),
				Size = new System.Drawing.Size(300, 80),
				SizeMode = PictureBoxSizeMode.StretchImage,
				Image = new System.Drawing.Bitmap(assembly.GetManifestResourceStream("Reflector.Application.Application.png"))
			};
			base.Controls.Add(pictureBox);

			Label titleLabel = new Label
			{
				FlatStyle = FlatStyle.System,
				Text = caption
			};
			titleLabel.Location = new System.Drawing.Point(20, 100);
			titleLabel.Size = new System.Drawing.Size(270, 16);
			base.Controls.Add(titleLabel);

			Label copyrightLabel = new Label
			{
				FlatStyle = FlatStyle.System,
				Text = (assembly.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false)[0] as AssemblyCopyrightAttribute).Copyright
			};
			copyrightLabel.Location = new System.Drawing.Point(20, 118);
			copyrightLabel.Size = new System.Drawing.Size(270, 32);
			base.Controls.Add(copyrightLabel);

			Label label = new Label
			{
				FlatStyle = FlatStyle.System,
				Text = "Originally Developed By Jonas Falkner."
			};
			label.Location = new System.Drawing.Point(20, 150);
			label.Size = new System.Drawing.Size(270, 16);
			base.Controls.Add(label);

			Label frameworkLabel = new Label
			{
				FlatStyle = FlatStyle.System,
				Location = new System.Drawing.Point(20, 170),
				Size = new System.Drawing.Size(270, 16),
				Text = "[.NET Framework, Version " + Environment.Version.ToString() + "]"
			};
			base.Controls.Add(frameworkLabel);

			HomepageLink homepageLink = new HomepageLink
			{
				FlatStyle = FlatStyle.System,
				Location = new System.Drawing.Point(20, 190),
				Size = new System.Drawing.Size(200, 16),
				Text = StringTable.GetString("Homepage")
			};
			base.Controls.Add(homepageLink);

			Button button = new Button
			{
				FlatStyle = FlatStyle.System,
				Location = new System.Drawing.Point(230, 210),
				Text = StringTable.GetString("Accept"),
				Size = new System.Drawing.Size(75, 23),
				TabIndex = 0,
				DialogResult = DialogResult.OK
			};
			base.Controls.Add(button);
			// The same button serves as both AcceptButton and CancelButton, so Enter and Escape
			// both close the dialog with DialogResult.OK.
			base.AcceptButton = button;
			base.CancelButton = button;
		}
	}
}
