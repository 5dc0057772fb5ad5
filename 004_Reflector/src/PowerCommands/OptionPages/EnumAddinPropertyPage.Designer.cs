namespace Reflector.PowerCommands.OptionPages
{
	partial class EnumAddinPropertyPage
	{
		private System.Windows.Forms.Label lblOrder;
		private System.Windows.Forms.ComboBox cboOrderBy;
		private System.Windows.Forms.Label lblNumericFormat;
		private System.Windows.Forms.ComboBox cboNumericFormat;
		private System.Windows.Forms.CheckBox chkShowValues;
	}
}
