/*
 * Property page for the web proxy settings kept in the WebProxy configuration section. The
 * constructor hands the saved settings to ProductInfo.Initialize at once. The radio buttons and
 * text boxes exist only after OnParentChanged builds them, so Cancel and Commit need a parent to
 * have been set. Cancel copies the section into the controls, Commit rewrites the section from
 * them and applies it again, and the three CheckedChanged handlers enable or clear the text boxes
 * to match the chosen mode.
 */
namespace Reflector.Common
{
    using Reflector;
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    internal class ProxyPropertyPage : Control, IPropertyPage
    {
		private IConfigurationManager configurationManager;
		private RadioButton defaultProxyButton;
		private RadioButton customProxyButton;
		private RadioButton noProxyButton;
		private TextBox addressTextBox;
		private TextBox userTextBox;
		private TextBox passwordTextBox;

		public ProxyPropertyPage(IConfigurationManager configs)
		{
			TabStop = false;
			configurationManager = configs;
			ApplyProxySettings();
		}

		public void Cancel()
		{
            IConfiguration configuration = configurationManager["WebProxy"];
			addressTextBox.Text = configuration.GetProperty("Address", string.Empty);
			// The user and password pass through TripleDesStringCipher.Decrypt on the way in,
			// matching the Encrypt calls in Commit.
			userTextBox.Text = TripleDesStringCipher.Decrypt(configuration.GetProperty("User", string.Empty));
			passwordTextBox.Text = TripleDesStringCipher.Decrypt(configuration.GetProperty("Password", string.Empty));
			// The text boxes are filled before the button is checked. When the check state
			// changes, the None or Default handler empties them again, so only Custom keeps the
			// loaded values. An unknown Type leaves the buttons unchanged.
			switch (configuration.GetProperty("Type", "Default"))
			{
				case "Default":
					defaultProxyButton.Checked = true;
					return;

				case "None":
					noProxyButton.Checked = true;
					return;

				case "Custom":
					customProxyButton.Checked = true;
					return;
			}
		}

		public void Commit()
		{
            IConfiguration configuration = configurationManager["WebProxy"];
			// The section is cleared first, so only the keys written below remain.
			configuration.Clear();
			if (noProxyButton.Checked)
			{
				configuration.SetProperty("Type", "None");
			}
			// Type Default is stored only together with a user name. With Default checked and no
			// user, no Type key is written, and reads fall back to Default anyway.
			if ((defaultProxyButton.Checked && userTextBox.Text != null) && (userTextBox.Text.Length > 0))
			{
				configuration.SetProperty("Type", "Default");
			}
			if (customProxyButton.Checked)
			{
				configuration.SetProperty("Type", "Custom");
				configuration.SetProperty("Address", addressTextBox.Text, string.Empty);
			}
			// Credentials are kept only for Default or Custom and only when a user name is given,
			// so the password is never stored without one.
			if ((defaultProxyButton.Checked || customProxyButton.Checked) && ((userTextBox.Text != null) && (userTextBox.Text.Length > 0)))
			{
				configuration.SetProperty("User", TripleDesStringCipher.Encrypt(userTextBox.Text), string.Empty);
				configuration.SetProperty("Password", TripleDesStringCipher.Encrypt(passwordTextBox.Text), string.Empty);
			}
			// Passes the values just saved on to ProductInfo.
			ApplyProxySettings();
		}

		private void OnNoProxyCheckedChanged(object sender, EventArgs e)
		{
			addressTextBox.Text = string.Empty;
			addressTextBox.Enabled = false;
			addressTextBox.ReadOnly = false;
			userTextBox.Text = string.Empty;
			userTextBox.Enabled = false;
			passwordTextBox.Text = string.Empty;
			passwordTextBox.Enabled = false;
		}

		private void OnDefaultProxyCheckedChanged(object sender, EventArgs e)
		{
			addressTextBox.Enabled = false;
			userTextBox.Enabled = false;
			passwordTextBox.Enabled = false;
			addressTextBox.Text = string.Empty;
			userTextBox.Text = string.Empty;
			passwordTextBox.Text = string.Empty;
		}

		private void OnCustomProxyCheckedChanged(object sender, EventArgs e)
		{
			addressTextBox.Enabled = true;
			addressTextBox.ReadOnly = false;
			userTextBox.Enabled = true;
			passwordTextBox.Enabled = true;
		}

		private void ApplyProxySettings()
		{
            IConfiguration configuration = configurationManager["WebProxy"];
			string type = configuration.GetProperty("Type", "Default");
			string address = configuration.GetProperty("Address", string.Empty);
			string user = TripleDesStringCipher.Decrypt(configuration.GetProperty("User", string.Empty));
			string password = TripleDesStringCipher.Decrypt(configuration.GetProperty("Password", string.Empty));
			ProductInfo.Initialize(type, address, user, password);
		}

		protected override void OnParentChanged(EventArgs e)
		{
			if (Parent != null)
			{
				Controls.Clear();
                // The page is 256 by 151 pixels. The buttons sit 24 pixels apart at y 0, 24 and
                // 48, and the labels sit at x 16 and y 76, 103 and 130. Each text box starts at x
                // 72 and is 184 wide, so its right edge meets the 256-pixel width; it is raised 3
                // pixels to line up with its label.
                ClientSize = new Size(0x100, 0x97);
				noProxyButton = new RadioButton();
				noProxyButton.FlatStyle = FlatStyle.System;
				noProxyButton.TabStop = true;
				noProxyButton.Text = "Don'&t use a proxy server";
				noProxyButton.Location = new Point(0, 0);
				noProxyButton.Size = new Size(240, 18);
				noProxyButton.CheckedChanged += new EventHandler(OnNoProxyCheckedChanged);
				Controls.Add(noProxyButton);
				defaultProxyButton = new RadioButton();
				defaultProxyButton.FlatStyle = FlatStyle.System;
				defaultProxyButton.TabStop = true;
				defaultProxyButton.Location = new Point(0, 0x18);
				defaultProxyButton.Size = new Size(240, 18);
				defaultProxyButton.Text = "Use settin&gs from Internet Explorer";
				defaultProxyButton.CheckedChanged += new EventHandler(OnDefaultProxyCheckedChanged);
				Controls.Add(defaultProxyButton);
				customProxyButton = new RadioButton();
				customProxyButton.FlatStyle = FlatStyle.System;
				customProxyButton.TabStop = true;
				customProxyButton.Location = new Point(0, 0x30);
				customProxyButton.Size = new Size(240, 18);
				customProxyButton.Text = "Use a private pro&xy server";
				customProxyButton.CheckedChanged += new EventHandler(OnCustomProxyCheckedChanged);
				Controls.Add(customProxyButton);
				Label label = new Label();
				label.FlatStyle = FlatStyle.System;
				label.Text = "&Address:";
				label.Location = new Point(0x10, 0x4c);
				label.Size = new Size(50, 0x10);
				Controls.Add(label);
				addressTextBox = new TextBox();
				addressTextBox.Location = new Point(0x48, label.Location.Y - 3);
				addressTextBox.Size = new Size(0xb8, 0x15);
				Controls.Add(addressTextBox);
				Label label2 = new Label();
				label2.FlatStyle = FlatStyle.System;
				label2.Text = "&User:";
				label2.Location = new Point(0x10, 0x67);
				label2.Size = new Size(50, 0x10);
				Controls.Add(label2);
				userTextBox = new TextBox();
				userTextBox.Location = new Point(0x48, label2.Location.Y - 3);
				userTextBox.Size = new Size(0xb8, 0x15);
				Controls.Add(userTextBox);
				Label label3 = new Label();
				label3.FlatStyle = FlatStyle.System;
				label3.Text = "&Password:";
				label3.Location = new Point(0x10, 130);
				label3.Size = new Size(50, 0x10);
				Controls.Add(label3);
				passwordTextBox = new TextBox();
				passwordTextBox.Location = new Point(0x48, label3.Location.Y - 3);
				passwordTextBox.Size = new Size(0xb8, 0x15);
				passwordTextBox.PasswordChar = '*';
				Controls.Add(passwordTextBox);
				// Loads the saved values into the new controls, then saves and applies them back,
				// which reduces the section to the keys Commit writes.
				Cancel();
				Commit();
			}
			base.OnParentChanged(e);
		}

		public string Title
		{
			get
			{
				return "Proxy Server";
			}
		}
    }
}
