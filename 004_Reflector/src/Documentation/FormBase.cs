/*
 * Dialog base form that sets a shared caption, font, fixed border and centred placement for the
 * dialogs derived from it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Reflector.Common;

namespace Reflector.Documentation {

	internal class FormBase : Form {

		public FormBase() {
			base.Text = StringTable.GetString("ApplicationName");
			base.Icon = null;
			// If the Tahoma font cannot be created, the ArgumentException is swallowed and the
			// inherited font stays.
			try {
				base.Font = new Font("Tahoma", 8.25f);
			}
			catch (ArgumentException) {
			}
			base.FormBorderStyle = FormBorderStyle.FixedDialog;
			base.ControlBox = true;
			base.MaximizeBox = false;
			base.MinimizeBox = false;
			base.ShowInTaskbar = false;
			base.StartPosition = FormStartPosition.CenterParent;
			base.AutoScaleMode = AutoScaleMode.Inherit;
			base.AutoScaleBaseSize = new Size(5, 14);
		}

		protected override void WndProc(ref Message m) {
			// Message 24 with WParam 0 skips base handling, and OnVisibleChanged is raised
			// instead.
			if ((m.Msg == 24) && (m.WParam.ToInt32() == 0)) {
				base.OnVisibleChanged(EventArgs.Empty);
			}
			else {
				base.WndProc(ref m);
			}
		}
	}
}
