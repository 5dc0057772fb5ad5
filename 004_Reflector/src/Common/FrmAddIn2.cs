/*
 * Lists the add-ins that could not be loaded in a dialog. AddError adds one row per failure and
 * keeps the exception on the row, and OnList shows the selected row's full exception text in the
 * read-only box below. The first error added is selected and shown at once, so the details box is
 * not blank once the list has a row. The single Close button is both the accept and the cancel
 * button and returns DialogResult.OK, so Enter, Escape and a click all close the dialog the same
 * way.
 */
namespace Reflector.Common
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;
    using Reflector.Documentation;

    /// <summary>
    /// Collects the add-ins that failed to load in one batch, with the reason for each, and shows
    /// them together.
    /// </summary>
    sealed class FrmAddIn2 : FormBase
    {
        private ListView list = new ListView();
        private TextBox details = new TextBox();

        public FrmAddIn2()
        {
            this.Text = "Add-In Errors";
            this.ClientSize = new Size(470, 300);

            Label label = new Label();
            label.FlatStyle = FlatStyle.System;
            label.Location = new Point(8, 8);
            label.Size = new Size(370, 16);
            label.Text = "The following add-ins could not be loaded:";
            this.Controls.Add(label);

            list.Location = new Point(8, 24);
            list.Size = new Size(370, 150);
            list.View = View.Details;
            list.FullRowSelect = true;
            list.MultiSelect = false;
            list.TabIndex = 1;
            list.Columns.Add("Add-In", 150, HorizontalAlignment.Left);
            list.Columns.Add("Error", 400, HorizontalAlignment.Left);
            list.SelectedIndexChanged += new EventHandler(OnList);
            this.Controls.Add(list);

            details.Location = new Point(8, 182);
            details.Size = new Size(454, 110);
            details.Multiline = true;
            details.ReadOnly = true;
            details.ScrollBars = ScrollBars.Both;
            details.WordWrap = false;
            details.TabIndex = 2;
            this.Controls.Add(details);

            Button button = new Button();
            button.FlatStyle = FlatStyle.System;
            button.Location = new Point(387, 24);
            button.Size = new Size(75, 23);
            button.Text = "&Close";
            button.TabIndex = 0;
            button.DialogResult = DialogResult.OK;
            this.Controls.Add(button);
            this.AcceptButton = button;
            this.CancelButton = button;
        }

        public void AddError(string fileName, Exception exception)
        {
            ListViewItem item = new ListViewItem(fileName);
            item.SubItems.Add(exception.Message);
            // The exception is kept on the row so that OnList can later show its ToString text,
            // which gives more than the Error column, since that column holds only the message.
            item.Tag = exception;
            list.Items.Add(item);
            // Only the first row is selected automatically, so later errors leave whatever row the
            // user has picked alone.
            if (list.Items.Count == 1)
            {
                details.Text = exception.ToString();
                item.Selected = true;
            }
        }

        private void OnList(object sender, EventArgs e)
        {
            // When no row is selected, the box is emptied rather than keeping the previous row's
            // text.
            details.Text = (list.SelectedItems.Count == 0) ? string.Empty : list.SelectedItems[0].Tag.ToString();
        }
    }
}
