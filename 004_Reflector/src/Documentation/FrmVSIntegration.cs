/*
 * A dialog where the user picks Visual Studio versions for the add-in and switches the Windows
 * Explorer shell extension on or off. The choices are applied only when OK is clicked. The
 * constructor reads the installer's settings to enable and check one box per version, or hides the
 * Visual Studio group when the installer is not registered. OnClickOK writes the boxes back
 * through the installer, using GetCheckBox to map each version to its box, and then installs or
 * removes the shell extension. Cancel closes through CancelButton and applies nothing.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;

using Reflector.Encoding;
using Reflector.Common;

using Reflector.AddinInstallation;

namespace Reflector.Documentation
{
	internal class FrmVSIntegration: FormBase
	{
		private readonly IAddinInstaller vsIntegration;
		private Label m_Label_NoAddin;
		private Label m_Label_AddinDescription;
		private Label m_Label_Infobubble;
		private IContainer m_Container;
		private CheckBox m_Check_2005;
		private CheckBox m_Check_2010;
		private Button m_Button_Cancel;
		private CheckBox m_Check_2008;
		private Button m_Button_Ok;
		private GroupBox m_Group_VsIntegration;
		private Label m_Label_Summary;
		private GroupBox m_Group_ShellIntegration;
		private Label m_Label_ShellTip;
		private CheckBox m_Check_Shell;
		private Label m_Label_VisualStudioTip;

		public FrmVSIntegration(IAddinInstaller vsIntegration)
		{
			this.vsIntegration = vsIntegration;

			InitializeComponent();

			m_Label_Infobubble.Image = new Bitmap(typeof(BrowserImages).Assembly.GetManifestResourceStream("Reflector.Application.UserInterface.about.png"));

			if (vsIntegration.IsRegistered())
			{
				m_Group_VsIntegration.Visible = true;
				m_Label_NoAddin.Visible = false;
				m_Group_VsIntegration.Text = "Visual Studio Integration";

				// GetCheckBox and GetVersionString throw for an enum value they do not map, so a
				// new VisualStudioVersion member needs a box and a case in both.
				foreach (VisualStudioVersion version in Enum.GetValues(typeof(VisualStudioVersion)))
				{
					CheckBox checkBox = GetCheckBox(version);

					IDictionary installations = vsIntegration.GetSettings();
					// A version missing from the settings counts as not installed, so its box
					// stays disabled and unchecked.
					bool enabled = installations.Contains(version);
					checkBox.Enabled = enabled;
					checkBox.Checked = enabled && (bool)installations[version];

					string format = (enabled) ? "Visual Studio {0}" : "Visual Studio {0} not installed on this computer";
					checkBox.Text = string.Format(format, GetVersionString(version));
				}
			}
			else
			{
				m_Group_VsIntegration.Visible = false;
				m_Label_NoAddin.Visible = true;
			}

			// The shell box starts from the actual installed state rather than from a saved
			// setting.
			m_Check_Shell.Checked = ShellIntegration.IsShellIntegrationInstalled();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (m_Container != null))
			{
				m_Container.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			// Components
			m_Check_2005 = new CheckBox();
			m_Check_2010 = new CheckBox();
			m_Button_Cancel = new Button();
			m_Check_2008 = new CheckBox();
			m_Button_Ok = new Button();
			m_Group_VsIntegration = new GroupBox();
			m_Label_Infobubble = new Label();
			m_Label_AddinDescription = new Label();
			m_Label_VisualStudioTip = new Label();
			m_Label_NoAddin = new Label();
			m_Label_Summary = new Label();
			m_Group_ShellIntegration = new GroupBox();
			m_Check_Shell = new CheckBox();
			m_Label_ShellTip = new Label();

			m_Group_VsIntegration.SuspendLayout();
			m_Group_ShellIntegration.SuspendLayout();
			SuspendLayout();

			// m_Check_2005
			m_Check_2005.Enabled = false;
			m_Check_2005.FlatStyle = FlatStyle.System;
			m_Check_2005.Location = new Point(6, 93);
			m_Check_2005.Name = "m_Check_2005";
			m_Check_2005.Size = new Size(371, 15);
			m_Check_2005.TabIndex = 5;
			m_Check_2005.Text = "Visual Studio 2005";

			// m_Check_2010
			m_Check_2010.Enabled = false;
			m_Check_2010.FlatStyle = FlatStyle.System;
			m_Check_2010.Location = new Point(6, 139);
			m_Check_2010.Name = "m_Check_2010";
			m_Check_2010.Size = new Size(371, 15);
			m_Check_2010.TabIndex = 7;
			m_Check_2010.Text = "Visual Studio 2010";
			// m_Button_Cancel
			m_Button_Cancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			m_Button_Cancel.DialogResult = DialogResult.Cancel;
			m_Button_Cancel.FlatStyle = FlatStyle.System;
			m_Button_Cancel.Location = new Point(408, 293);
			m_Button_Cancel.Name = "m_Button_Cancel";
			m_Button_Cancel.Size = new Size(75, 23);
			m_Button_Cancel.TabIndex = 3;
			m_Button_Cancel.Text = "Cancel";

			// m_Check_2008
			m_Check_2008.Enabled = false;
			m_Check_2008.FlatStyle = FlatStyle.System;
			m_Check_2008.Location = new Point(6, 116);
			m_Check_2008.Name = "m_Check_2008";
			m_Check_2008.Size = new Size(371, 15);
			m_Check_2008.TabIndex = 6;
			m_Check_2008.Text = "Visual Studio 2008";

			// m_Button_Ok
			m_Button_Ok.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			m_Button_Ok.FlatStyle = FlatStyle.System;
			m_Button_Ok.Location = new Point(327, 293);
			m_Button_Ok.Name = "m_Button_Ok";
			m_Button_Ok.Size = new Size(75, 23);
			m_Button_Ok.TabIndex = 4;
			m_Button_Ok.Text = "OK";
			m_Button_Ok.Click += new EventHandler(OnClickOK);

			// m_Group_VsIntegration
			m_Group_VsIntegration.Anchor = (AnchorStyles.Left | AnchorStyles.Right) | AnchorStyles.Top;
			m_Group_VsIntegration.Controls.AddRange(new Control[] { m_Label_Infobubble, m_Label_AddinDescription, m_Check_2005, m_Label_VisualStudioTip, m_Check_2008, m_Check_2010});
			m_Group_VsIntegration.FlatStyle = FlatStyle.System;
			m_Group_VsIntegration.Location = new Point(12, 35);
			m_Group_VsIntegration.Name = "m_Group_VsIntegration";
			m_Group_VsIntegration.Size = new Size(471, 162);
			m_Group_VsIntegration.TabIndex = 8;
			m_Group_VsIntegration.TabStop = false;
			m_Group_VsIntegration.Text = "Visual Studio Integration";
			// m_Label_Infobubble
			m_Label_Infobubble.Location = new Point(6, 17);
			m_Label_Infobubble.Name = "m_Label_Infobubble";
			m_Label_Infobubble.Size = new Size(36, 39);
			m_Label_Infobubble.TabIndex = 11;
			// m_Label_AddinDescription
			m_Label_AddinDescription.FlatStyle = FlatStyle.System;
			m_Label_AddinDescription.Location = new Point(51, 17);
			m_Label_AddinDescription.Name = "m_Label_AddinDescription";
			m_Label_AddinDescription.Size = new Size(414, 39);
			m_Label_AddinDescription.TabIndex = 11;
			m_Label_AddinDescription.Text = "This add-in lets you open a class in .NET Reflector from within Visual Studio.\r\nIt also includes .NET Reflector VSPro and .NET Reflector VS.";
			// m_Label_VisualStudioTip
			m_Label_VisualStudioTip.AutoSize = true;
			m_Label_VisualStudioTip.FlatStyle = FlatStyle.System;
			m_Label_VisualStudioTip.Location = new Point(6, 69);
			m_Label_VisualStudioTip.Name = "m_Label_VisualStudioTip";
			m_Label_VisualStudioTip.Size = new Size(189, 13);
			m_Label_VisualStudioTip.TabIndex = 0;
			m_Label_VisualStudioTip.Text = "Select to add the Visual Studio add-in:";
			// m_Label_NoAddin
			m_Label_NoAddin.AutoSize = true;
			m_Label_NoAddin.FlatStyle = FlatStyle.System;
			m_Label_NoAddin.Location = new Point(15, 49);
			m_Label_NoAddin.Name = "m_Label_NoAddin";
			m_Label_NoAddin.Size = new Size(373, 26);
			m_Label_NoAddin.TabIndex = 8;
			m_Label_NoAddin.Text = "Files required for the .NET Reflector Visual Studio add-in could not be found.\r\nVisual Studio integration is not available.";
			m_Label_NoAddin.Click += new EventHandler(OnClick);
			// m_Label_Summary
			m_Label_Summary.AutoSize = true;
			m_Label_Summary.FlatStyle = FlatStyle.System;
			m_Label_Summary.Location = new Point(12, 13);
			m_Label_Summary.Name = "m_Label_Summary";
			m_Label_Summary.Size = new Size(472, 13);
			m_Label_Summary.TabIndex = 9;
			m_Label_Summary.Text = ".NET Reflector can add extensions to enable integration with Visual Studio and Windows Explorer";

			// m_Group_ShellIntegration
			m_Group_ShellIntegration.Anchor = (AnchorStyles.Left | AnchorStyles.Right) | AnchorStyles.Bottom;
			m_Group_ShellIntegration.Controls.AddRange(new Control[] { m_Check_Shell, m_Label_ShellTip});
			m_Group_ShellIntegration.FlatStyle = FlatStyle.System;
			m_Group_ShellIntegration.Location = new Point(12, 210);
			m_Group_ShellIntegration.Name = "m_Group_ShellIntegration";
			m_Group_ShellIntegration.Size = new Size(471, 66);
			m_Group_ShellIntegration.TabIndex = 10;
			m_Group_ShellIntegration.TabStop = false;
			m_Group_ShellIntegration.Text = "Windows Explorer Shell Integration";
			// m_Check_Shell
			m_Check_Shell.FlatStyle = FlatStyle.System;
			m_Check_Shell.Location = new Point(6, 43);
			m_Check_Shell.Name = "m_Check_Shell";
			m_Check_Shell.Size = new Size(371, 17);
			m_Check_Shell.TabIndex = 1;
			m_Check_Shell.Text = "Windows Explorer";
			// m_Label_ShellTip
			m_Label_ShellTip.AutoSize = true;
			m_Label_ShellTip.FlatStyle = FlatStyle.System;
			m_Label_ShellTip.Location = new Point(6, 17);
			m_Label_ShellTip.Name = "m_Label_ShellTip";
			m_Label_ShellTip.Size = new Size(232, 13);
			m_Label_ShellTip.TabIndex = 0;
			m_Label_ShellTip.Text = "Select to add the Windows Explorer extension:";

			// AddInStallDialog
			CancelButton = m_Button_Cancel;
			ClientSize = new System.Drawing.Size(495, 328);
			Controls.AddRange(new Control[] {
				m_Label_NoAddin,
				m_Group_ShellIntegration,
				m_Label_Summary,
				m_Group_VsIntegration,
				m_Button_Cancel,
				m_Button_Ok});
			Name = "AddInStallDialog";
			Text = "Visual Studio and Windows Explorer Integration";
			m_Group_VsIntegration.ResumeLayout(false);
			m_Group_VsIntegration.PerformLayout();
			m_Group_ShellIntegration.ResumeLayout(false);
			m_Group_ShellIntegration.PerformLayout();
			ResumeLayout(false);
			PerformLayout();
		}

		private static void ShowError(Exception e)
		{
			MessageBox.Show(string.Format("The .NET Reflector Visual Studio add-in installation failed due " + "to the following exception:\r\n{0}", e.Message));
		}

		private void OnClickOK(object sender, EventArgs e)
		{
			if (vsIntegration.IsRegistered())
			{
				try
				{
					// When every box is cleared, the per-version loop is skipped and only Commit
					// is called.
					bool allCleared = true;
					foreach (VisualStudioVersion version in vsIntegration.GetSettings().Keys)
					{
						if (GetCheckBox(version).Checked)
						{

							allCleared = false;
							break;
						}
					}

					if (allCleared)
					{
						vsIntegration.Commit();
					}
					else
					{
						foreach (VisualStudioVersion version in vsIntegration.GetSettings().Keys)
						{
							if (GetCheckBox(version).Checked)
							{
								vsIntegration.Register(version);
							}
							else
							{
								vsIntegration.Unregister(version);
							}
						}
					}
				}
				catch (IOException iex)
				{
					ShowError(iex);
				}
				catch (UnauthorizedAccessException aex)
				{
					ShowError(aex);
				}
				// Runs whenever the installer is registered, even after an error was reported.
				VSConnector.ConnectVisualStudio();
			}
			if (m_Check_Shell.Checked)
			{
				ShellIntegration.InstallShellIntegration();
			}
			else if (ShellIntegration.IsShellIntegrationInstalled())
			{
				ShellIntegration.UninstallShellIntegration();
			}

			DialogResult = DialogResult.OK;
			Close();
		}

		private CheckBox GetCheckBox(VisualStudioVersion version)
		{
			switch (version)
			{
			case VisualStudioVersion.VS2005:
				return m_Check_2005;
			case VisualStudioVersion.VS2008:
				return m_Check_2008;
			case VisualStudioVersion.VS2010:        
				return m_Check_2010;
			}
			throw new ArgumentOutOfRangeException("version");
		}

		private static string GetVersionString(VisualStudioVersion version)
		{
			switch (version)
			{
			case VisualStudioVersion.VS2005:
				return "2005";
			case VisualStudioVersion.VS2008:
				return "2008";
			case VisualStudioVersion.VS2010:
				return "2010";
			}
			throw new ArgumentOutOfRangeException("version");
		}

		private void OnClick(object sender, EventArgs e)
		{
		}

	}
}
