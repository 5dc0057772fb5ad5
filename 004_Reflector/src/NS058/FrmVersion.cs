/*
 * A dialog that shows an assembly reference's version twice, as "Old Version" and "New Version".
 * Both sets of fields are filled from the same Version, and the user edits the new one. Either
 * button only sets DialogResult and closes the form. The caller then reads BuildBindingRedirect,
 * which fills an XML runtime/assemblyBinding snippet with the reference's name, culture and token
 * and the two typed versions.
 */
namespace Reflector.NS058
{
	using System;
	using System.ComponentModel;
	using System.Drawing;
	using System.Text;
	using System.Windows.Forms;
	using Reflector.CodeModel;

	class FrmVersion : Form
	{
		private IAssemblyReference assemblyReference;

		private IContainer components;
		private Button cancelButton;
		private Button saveButton;
		private GroupBox groupBox1;
		private TextBox oldRevision;
		private Label label5;
		private TextBox oldBuild;
		private Label label4;
		private TextBox oldMinor;
		private Label label3;
		private TextBox oldMajor;
		private Label label1;
		private GroupBox groupBox2;
		private TextBox newRevision;
		private Label label2;
		private TextBox newBuild;
		private Label label6;
		private TextBox newMinor;
		private Label label7;
		private TextBox newMajor;
		private Label label8;

		public FrmVersion(IAssemblyReference assemblyReference)
		{
			this.assemblyReference = assemblyReference;
			// Must run before Load, which writes into the text boxes this creates.
			this.InitializeComponent();

			this.Load(assemblyReference.Version);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && this.components != null)
			{
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.cancelButton = new Button();
			this.saveButton = new Button();
			this.groupBox1 = new GroupBox();
			this.oldRevision = new TextBox();
			this.label5 = new Label();
			this.oldBuild = new TextBox();
			this.label4 = new Label();
			this.oldMinor = new TextBox();
			this.label3 = new Label();
			this.oldMajor = new TextBox();
			this.label1 = new Label();
			this.groupBox2 = new GroupBox();
			this.newRevision = new TextBox();
			this.label2 = new Label();
			this.newBuild = new TextBox();
			this.label6 = new Label();
			this.newMinor = new TextBox();
			this.label7 = new Label();
			this.newMajor = new TextBox();
			this.label8 = new Label();
			this.groupBox1.SuspendLayout();
			this.groupBox2.SuspendLayout();
			this.SuspendLayout();
			// 
			// cancelButton
			// 
			this.cancelButton.Location = new System.Drawing.Point(219, 180);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(75, 23);
			this.cancelButton.TabIndex = 0;
			this.cancelButton.Text = "Cancel";
			this.cancelButton.UseVisualStyleBackColor = true;
			this.cancelButton.Click += new EventHandler(this.cancelButton_Click);
			// 
			// saveButton
			// 
			this.saveButton.Location = new System.Drawing.Point(105, 180);
			this.saveButton.Name = "saveButton";
			this.saveButton.Size = new System.Drawing.Size(108, 23);
			this.saveButton.TabIndex = 1;
			this.saveButton.Text = "Copy To Clipboard";
			this.saveButton.UseVisualStyleBackColor = true;
			this.saveButton.Click += new EventHandler(this.saveButton_Click);
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.oldRevision);
			this.groupBox1.Controls.Add(this.label5);
			this.groupBox1.Controls.Add(this.oldBuild);
			this.groupBox1.Controls.Add(this.label4);
			this.groupBox1.Controls.Add(this.oldMinor);
			this.groupBox1.Controls.Add(this.label3);
			this.groupBox1.Controls.Add(this.oldMajor);
			this.groupBox1.Controls.Add(this.label1);
			this.groupBox1.Location = new System.Drawing.Point(12, 12);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(280, 65);
			this.groupBox1.TabIndex = 5;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Old Version";
			// 
			// oldRevision
			// 
			this.oldRevision.Location = new System.Drawing.Point(171, 35);
			this.oldRevision.Name = "oldRevision";
			this.oldRevision.Size = new System.Drawing.Size(46, 20);
			this.oldRevision.TabIndex = 19;
			// 
			// label5
			// 
			this.label5.AutoSize = true;
			this.label5.Location = new System.Drawing.Point(168, 19);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(48, 13);
			this.label5.TabIndex = 18;
			this.label5.Text = "Revision";
			// 
			// oldBuild
			// 
			this.oldBuild.Location = new System.Drawing.Point(119, 35);
			this.oldBuild.Name = "oldBuild";
			this.oldBuild.Size = new System.Drawing.Size(46, 20);
			this.oldBuild.TabIndex = 17;
			// 
			// label4
			// 
			this.label4.AutoSize = true;
			this.label4.Location = new System.Drawing.Point(116, 19);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(30, 13);
			this.label4.TabIndex = 16;
			this.label4.Text = "Build";
			// 
			// oldMinor
			// 
			this.oldMinor.Location = new System.Drawing.Point(67, 35);
			this.oldMinor.Name = "oldMinor";
			this.oldMinor.Size = new System.Drawing.Size(46, 20);
			this.oldMinor.TabIndex = 15;
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(64, 19);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(33, 13);
			this.label3.TabIndex = 14;
			this.label3.Text = "Minor";
			// 
			// oldMajor
			// 
			this.oldMajor.Location = new System.Drawing.Point(15, 35);
			this.oldMajor.Name = "oldMajor";
			this.oldMajor.Size = new System.Drawing.Size(46, 20);
			this.oldMajor.TabIndex = 13;
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(12, 19);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(33, 13);
			this.label1.TabIndex = 12;
			this.label1.Text = "Major";
			// 
			// groupBox2
			// 
			this.groupBox2.Controls.Add(this.newRevision);
			this.groupBox2.Controls.Add(this.label2);
			this.groupBox2.Controls.Add(this.newBuild);
			this.groupBox2.Controls.Add(this.label6);
			this.groupBox2.Controls.Add(this.newMinor);
			this.groupBox2.Controls.Add(this.label7);
			this.groupBox2.Controls.Add(this.newMajor);
			this.groupBox2.Controls.Add(this.label8);
			this.groupBox2.Location = new System.Drawing.Point(12, 92);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(280, 65);
			this.groupBox2.TabIndex = 6;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "New Version";
			// 
			// newRevision
			// 
			this.newRevision.Location = new System.Drawing.Point(171, 35);
			this.newRevision.Name = "newRevision";
			this.newRevision.Size = new System.Drawing.Size(46, 20);
			this.newRevision.TabIndex = 19;
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(168, 19);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(48, 13);
			this.label2.TabIndex = 18;
			this.label2.Text = "Revision";
			// 
			// newBuild
			// 
			this.newBuild.Location = new System.Drawing.Point(119, 35);
			this.newBuild.Name = "newBuild";
			this.newBuild.Size = new System.Drawing.Size(46, 20);
			this.newBuild.TabIndex = 17;
			// 
			// label6
			// 
			this.label6.AutoSize = true;
			this.label6.Location = new System.Drawing.Point(116, 19);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(30, 13);
			this.label6.TabIndex = 16;
			this.label6.Text = "Build";
			// 
			// newMinor
			// 
			this.newMinor.Location = new System.Drawing.Point(67, 35);
			this.newMinor.Name = "newMinor";
			this.newMinor.Size = new System.Drawing.Size(46, 20);
			this.newMinor.TabIndex = 15;
			// 
			// label7
			// 
			this.label7.AutoSize = true;
			this.label7.Location = new System.Drawing.Point(64, 19);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(33, 13);
			this.label7.TabIndex = 14;
			this.label7.Text = "Minor";
			// 
			// newMajor
			// 
			this.newMajor.Location = new System.Drawing.Point(15, 35);
			this.newMajor.Name = "newMajor";
			this.newMajor.Size = new System.Drawing.Size(46, 20);
			this.newMajor.TabIndex = 13;
			// 
			// label8
			// 
			this.label8.AutoSize = true;
			this.label8.Location = new System.Drawing.Point(12, 19);
			this.label8.Name = "label8";
			this.label8.Size = new System.Drawing.Size(33, 13);
			this.label8.TabIndex = 12;
			this.label8.Text = "Major";
			// 
			// VersionForm
			// 
			this.AcceptButton = this.saveButton;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(305, 215);
			this.Controls.Add(this.groupBox2);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.saveButton);
			this.Controls.Add(this.cancelButton);
			this.Name = "VersionForm";
			this.Text = "Versions";
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.groupBox2.ResumeLayout(false);
			this.groupBox2.PerformLayout();
			this.ResumeLayout(false);

		}

		/// <summary>
		/// Escape also triggers this handler, because cancelButton is set as the form's
		/// CancelButton.
		/// </summary>
		private void cancelButton_Click(object sender, EventArgs e)
		{
			this.DialogResult = DialogResult.Cancel;
			this.Close();
		}

		/// <summary>
		/// Despite the "Copy To Clipboard" caption, this only returns OK; it is also the
		/// AcceptButton, so Enter triggers it.
		/// </summary>
		private void saveButton_Click(object sender, EventArgs e)
		{
			this.DialogResult = DialogResult.OK;
			this.Close();
		}

		public string BuildBindingRedirect()
		{
			string format = strFormat;
			// An empty culture becomes "neutral". A null culture is passed through unchanged, and
			// string.Format renders it as empty.
			object[] args = new object[] { this.assemblyReference.Name, (this.assemblyReference.Culture == string.Empty) ? "neutral" : this.assemblyReference.Culture, FormatPublicKeyToken(this.assemblyReference.PublicKeyToken), this.GetOldVersion(), this.GetNewVersion() };
			return string.Format(format, args);
		}

		/// <summary>
		/// Writes each byte as two lowercase hex digits in array order, e.g. {0xB7, 0x7A} gives
		/// "b77a". A null array throws on bytes.Length.
		/// </summary>
		public static string FormatPublicKeyToken(byte[] bytes)
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < bytes.Length; ++i)
			{
				sb.Append(bytes[i].ToString("x2"));
			}

			return sb.ToString();
		}

		private string GetNewVersion()
		{
			string format = strVersionFormat;
			// The box texts go in without validation, so "2", "0", "x", "" becomes "2.0.x.".
			object[] args = new object[] { this.newMajor.Text, this.newMinor.Text, this.newBuild.Text, this.newRevision.Text };
			return string.Format(format, args);
		}

		private string GetOldVersion()
		{
			string format = strVersionFormat;
			object[] args = new object[] { this.oldMajor.Text, this.oldMinor.Text, this.oldBuild.Text, this.oldRevision.Text };
			return string.Format(format, args);
		}

		private void Load(Version assemblyVersion)
		{
			// System.Version reports Build and Revision as -1 when they are undefined, so a
			// two-part version shows "-1" in those boxes.
			this.newMajor.Text = assemblyVersion.Major.ToString();
			this.newMinor.Text = assemblyVersion.Minor.ToString();
			this.newBuild.Text = assemblyVersion.Build.ToString();
			this.newRevision.Text = assemblyVersion.Revision.ToString();

			this.oldMajor.Text = assemblyVersion.Major.ToString();
			this.oldMinor.Text = assemblyVersion.Minor.ToString();
			this.oldBuild.Text = assemblyVersion.Build.ToString();
			this.oldRevision.Text = assemblyVersion.Revision.ToString();
		}

		/************************************************************************/
		/* Data                                                                 */
		/************************************************************************/

		private string strFormat = "\r\n    <runtime>\r\n        <assemblyBinding xmlns=\"urn:schemas-microsoft-com:asm.v1\">\r\n            <dependentAssembly>\r\n                <assemblyIdentity name=\"{0}\" culture=\"{1}\" publicKeyToken=\"{2}\"/>\r\n                <bindingRedirect oldVersion=\"{3}\" newVersion=\"{4}\"/>\r\n            </dependentAssembly>\r\n        </assemblyBinding>\r\n    </runtime>";
		private string strVersionFormat = "{0}.{1}.{2}.{3}";
	}
}
