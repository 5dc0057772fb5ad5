/*
 * A window that runs an export through an attached ExportHelper and shows its output. Attach hands
 * the helper this form as its IExport sink, and the helper reports log lines, errors and progress
 * through it; each report is marshalled to the UI thread and blocks until applied. Start puts the
 * form into a running state, marked by a read-only directory box, and hooks Application.Idle,
 * which restores the idle state once the work stops. Stop, Close and closing the window cancel a
 * run.
 */
namespace Reflector.Documentation {
    using Reflector.Common;
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    internal class FrmExport : FormBase, IExport {
        // Fields
        private ExportHelper exportHelper;
        /// <summary>
        /// Errors seen in the current run. It is zeroed on Start, raised by WriteError and printed
        /// when the idle handler sees the work end.
        /// </summary>
        private int errorCount;
        private TextBox txtOutputDirectory = new TextBox();
        private TextBox txt = new TextBox();
        private ProgressBar progressBar = new ProgressBar();
        private Button btnStart = new Button();
        private Button btnClose = new Button();

        // Methods
        public FrmExport() {
            base.Text = "Export";
            base.MinimumSize = new Size(300, 200);
            base.ClientSize = new Size(390, 290);
            Label label = new Label();
            label.FlatStyle = FlatStyle.System;
            label.Location = new Point(8, 8);
            label.Text = "Output Directory:";
            label.Size = new Size(200, 0x10);
            base.Controls.Add(label);
            this.txtOutputDirectory.TabIndex = 1;
            this.txtOutputDirectory.Location = new Point(8, 0x18);
            this.txtOutputDirectory.Size = new Size(0x176, this.txtOutputDirectory.Height);
            this.txtOutputDirectory.TextChanged += new EventHandler(this.OnOutputDirectoryChanged);
            base.Controls.Add(this.txtOutputDirectory);
            this.txt.Location = new Point(8, 0x36);
            // Fills the space between the directory box and the buttons: with a 390x290 client
            // area the height is 290 - 54 - 48 = 188.
            this.txt.Size = new Size(base.ClientSize.Width - 0x10, base.ClientSize.Height - this.txt.Top - 48);
            this.txt.MaxLength = 0x800000;
            this.txt.TabIndex = 4;
            this.txt.ScrollBars = ScrollBars.Vertical;
            this.txt.ReadOnly = true;
            this.txt.Multiline = true;
            this.txt.WordWrap = false;
            base.Controls.Add(this.txt);
            this.progressBar.Location = new Point(8, 0x106);
            // Leaves room for both 75-pixel buttons, their 5-pixel gap and the margins: 390 - 16 -
            // 75 - 5 - 75 - 32 = 187.
            this.progressBar.Size = new Size(((base.ClientSize.Width - 0x10) - 0x4b) - 5 - 0x4b - 0x20, 15);
            this.progressBar.TabStop = false;
            this.progressBar.Visible = false;
            base.Controls.Add(this.progressBar);
            this.btnStart.FlatStyle = FlatStyle.System;
            this.btnStart.Text = "&Start";
            // Start sits left of Close with a 5-pixel gap: x = 390 - 75 - 8 - 75 - 5 = 227, y =
            // 290 - 32 = 258.
            this.btnStart.Location = new Point((((base.ClientSize.Width - 0x4b) - 8) - 0x4b) - 5, base.ClientSize.Height - 0x20);
            this.btnStart.Size = new Size(0x4b, 0x17);
            this.btnStart.TabIndex = 2;
            this.btnStart.Click += new EventHandler(this.OnStartClick);
            base.Controls.Add(this.btnStart);
            this.btnClose.FlatStyle = FlatStyle.System;
            this.btnClose.Text = "&Close";
            this.btnClose.Location = new Point((base.ClientSize.Width - 0x4b) - 8, base.ClientSize.Height - 0x20);
            this.btnClose.Size = new Size(0x4b, 0x17);
            this.btnClose.TabIndex = 3;
            this.btnClose.Click += new EventHandler(this.OnCloseClick);
            base.Controls.Add(this.btnClose);
            base.AcceptButton = this.btnStart;
            base.CancelButton = this.btnClose;
        }

        private void Cancel() {
            // A read-only directory box marks a running export, so Cancel does nothing when idle.
            // Both buttons stay disabled until the idle handler sees the helper stop.
            if (this.txtOutputDirectory.ReadOnly) {
                this.btnStart.Enabled = false;
                this.btnClose.Enabled = false;
                this.progressBar.Visible = false;
                this.exportHelper.Cancel();
                this.WriteStatus("Canceled.");
            }
        }

        private void StartWork() {
            this.exportHelper.StartWork();
        }

        private void OnApplicationIdle(object sender, EventArgs e) {
            // Runs on each idle tick until the helper is no longer working. It then resets the
            // controls, prints the error total and unhooks itself, so it finishes once per run.
            if (!this.exportHelper.IsWorking()) {
                this.txtOutputDirectory.ReadOnly = false;
                this.btnStart.Text = "&Start";
                this.btnStart.Enabled = true;
                this.btnClose.Enabled = true;
                this.progressBar.Visible = false;
                this.WriteStatus(string.Format("{0} error(s).", this.errorCount));
                this.WriteStatus("Done.");
                Application.Idle -= new EventHandler(this.OnApplicationIdle);
            }
        }

        private void OnCloseClick(object sender, EventArgs e) {
            this.Cancel();
        }

        public void WriteError(string s) {
            this.errorCount++;
            this.WriteLine(s);
        }

        public void WriteLog(string s) {
            this.WriteLine(s);
        }

        public void ReportProgress(int value) {
            // BeginInvoke moves the update to the UI thread and EndInvoke waits for it, so a
            // caller on a worker thread blocks until the bar is set.
            base.EndInvoke(base.BeginInvoke(new IntHandler(this.SetProgress), new object[] { value }));
        }

        public void Attach(ExportHelper helper) {
            this.exportHelper = helper;
            // Sets the helper's back-reference. This must happen before the directory text changes
            // or Start is pressed, since those handlers use exportHelper without a null check.
            this.exportHelper.Export = this;
        }

        private void OnOutputDirectoryChanged(object sender, EventArgs e) {
            this.exportHelper.SetOutputDirectory(this.txtOutputDirectory.Text);
        }

        private void OnStartClick(object sender, EventArgs e) {
            Application.DoEvents();
            if (!this.txtOutputDirectory.ReadOnly) {
                this.txtOutputDirectory.ReadOnly = true;
                this.btnStart.Text = "&Stop";
                this.txt.Text = string.Empty;
                this.progressBar.Value = 0;
                this.progressBar.Visible = true;
                this.errorCount = 0;
                // Hooked before the work starts so the idle poll can detect its completion.
                Application.Idle += new EventHandler(this.OnApplicationIdle);
                this.StartWork();
            }
            else {
                this.Cancel();
            }
        }

        private void AppendLine(string text) {
            this.txt.AppendText(text + "\r\n");
            this.txt.ScrollToCaret();
            // Pumps pending messages so each appended line paints during a long export.
            Application.DoEvents();
        }

        private void SetProgress(int value) {
            this.progressBar.Value = value;
        }

        public void WriteStatus(string text) {
            this.WriteLine(text);
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e) {
            this.Cancel();
            base.OnClosing(e);
        }

        protected override void OnVisibleChanged(EventArgs e) {
            base.OnVisibleChanged(e);
            if (this.exportHelper != null) {
                // Reloads the helper's stored directory whenever visibility changes; if the text
                // differs, OnOutputDirectoryChanged writes it back to the helper.
                this.txtOutputDirectory.Text = this.exportHelper.GetOutputDirectory();
            }
        }

        private void WriteLine(string text) {
            base.EndInvoke(base.BeginInvoke(new StringHandler(this.AppendLine), new object[] { text }));
        }

        // Nested Types
        private delegate void StringHandler(string value);

        private delegate void IntHandler(int value);
    }
}
