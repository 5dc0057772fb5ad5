/*
 * Shows enum display options as a check box and two drop-down lists, and moves them to and from an
 * EnumAddinConfiguration. Populate copies the stored values into the controls, Commit writes the
 * controls back and saves, and Cancel drops edits by populating again.
 */
using System;
using System.Windows.Forms;
using Reflector.OpenWith;

namespace Reflector.PowerCommands.OptionPages
{
	using Configuration;

	public partial class EnumAddinPropertyPage : UserControl, IPropertyPage, IAddinPropertyPage
	{
		private EnumAddinConfiguration config;

		/// <summary>
		/// The controls must exist and the configuration must be created before Populate runs,
		/// because Populate writes into the controls and reads from the configuration.
		/// </summary>
		public EnumAddinPropertyPage(IServiceProvider serviceProvider)
		{
		   InitializeComponent();
			this.config = new EnumAddinConfiguration(serviceProvider);
			this.Populate();
		}

		private void InitializeComponent()
		{
			this.lblOrder = new System.Windows.Forms.Label();
			this.cboOrderBy = new System.Windows.Forms.ComboBox();
			this.chkShowValues = new System.Windows.Forms.CheckBox();
			this.lblNumericFormat = new System.Windows.Forms.Label();
			this.cboNumericFormat = new System.Windows.Forms.ComboBox();
			this.SuspendLayout();
			// 
			// lblOrder
			// 
			this.lblOrder.AutoSize = true;
			this.lblOrder.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
			this.lblOrder.Location = new System.Drawing.Point(-3, 30);
			this.lblOrder.Name = "lblOrder";
			this.lblOrder.Size = new System.Drawing.Size(56, 15);
			this.lblOrder.TabIndex = 1;
			this.lblOrder.Text = "Order by:";
			// 
			// cboOrderBy
			// 
			this.cboOrderBy.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.cboOrderBy.FormattingEnabled = true;
			this.cboOrderBy.Items.AddRange(new object[] {
            "Auto",
            "Value",
            "Name"});
			this.cboOrderBy.Location = new System.Drawing.Point(100, 28);
			this.cboOrderBy.Name = "cboOrderBy";
			this.cboOrderBy.Size = new System.Drawing.Size(97, 21);
			this.cboOrderBy.TabIndex = 2;
			// 
			// chkShowValues
			// 
			this.chkShowValues.AutoSize = true;
			this.chkShowValues.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
			this.chkShowValues.Location = new System.Drawing.Point(0, 3);
			this.chkShowValues.Name = "chkShowValues";
			this.chkShowValues.Size = new System.Drawing.Size(130, 19);
			this.chkShowValues.TabIndex = 0;
			this.chkShowValues.Text = "Always show values";
			this.chkShowValues.UseVisualStyleBackColor = true;
			// 
			// lblNumericFormat
			// 
			this.lblNumericFormat.AutoSize = true;
			this.lblNumericFormat.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
			this.lblNumericFormat.Location = new System.Drawing.Point(-3, 57);
			this.lblNumericFormat.Name = "lblNumericFormat";
			this.lblNumericFormat.Size = new System.Drawing.Size(95, 15);
			this.lblNumericFormat.TabIndex = 3;
			this.lblNumericFormat.Text = "Numeric format:";
			// 
			// cboNumericFormat
			// 
			this.cboNumericFormat.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.cboNumericFormat.FormattingEnabled = true;
			this.cboNumericFormat.Items.AddRange(new object[] {
            "Decimal",
            "Hexidecimal"});
			this.cboNumericFormat.Location = new System.Drawing.Point(100, 55);
			this.cboNumericFormat.Name = "cboNumericFormat";
			this.cboNumericFormat.Size = new System.Drawing.Size(97, 21);
			this.cboNumericFormat.TabIndex = 4;
			// 
			// EnumAddinPropertyPage
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.SystemColors.Control;
			this.Controls.Add(this.cboNumericFormat);
			this.Controls.Add(this.lblNumericFormat);
			this.Controls.Add(this.chkShowValues);
			this.Controls.Add(this.cboOrderBy);
			this.Controls.Add(this.lblOrder);
			this.Name = "EnumAddinPropertyPage";
			this.Size = new System.Drawing.Size(256, 240);
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		public string Title
		{
			get { return "Enums"; }
		}
	
		internal EnumAddinConfiguration Config
		{
			get { return this.config; }
		}

		IAddinConfiguration IAddinPropertyPage.Config
		{
			get { return this.config; }
		}

		public void Cancel()
		{
			this.Populate();
		}

		public void Commit()
		{
			this.Config.SetShowValues(this.chkShowValues.Checked);
			this.Config.SetOrderType(EnumAddinConfiguration.ParseOrderType(this.cboOrderBy.SelectedIndex));
			this.Config.SetNumericFormat(EnumAddinConfiguration.ParseNumericFormat(this.cboNumericFormat.SelectedIndex));
			this.Config.Save();
		}

		public void Populate()
		{
			this.chkShowValues.Checked = this.Config.GetShowValues();
			// The enum value is used directly as the list index, so the item order Auto, Value,
			// Name must follow the numeric values of the enum.
			this.cboOrderBy.SelectedIndex = (int) this.Config.GetOrderType();
			this.cboNumericFormat.SelectedIndex = (int) this.Config.GetNumericFormat();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{ 
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private System.ComponentModel.IContainer components = null;
	}
}
