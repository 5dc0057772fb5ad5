/*
 * Writes query output into a RichTextBox that is the content of a named window from the window
 * manager. Flush shows that window and Finish hides it. Append sets the status bar text instead of
 * writing to the box.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using Reflector.Review.Data;

namespace Reflector.Output
{
    internal class QueryOutputWindow : IOutputWriter
    {
        private IWindowManager windowManager;
        private string windowName;
        private RichTextBox textBox;
        public QueryOutputWindow(IWindowManager manager, string name)
        {
            this.windowName = name;
            this.windowManager = manager;
            // The as cast yields null when the content is not a RichTextBox, and then every method
            // here that uses the text box fails.
            this.textBox = manager.Windows[name].Content as RichTextBox;
        }
        public void Clear() { this.textBox.Clear(); }
        /// <summary>
        /// Calls the control's Invoke(Delegate, object[]) through reflection, which runs the
        /// delegate on the thread that owns the text box.
        /// </summary>
        public void Invoke(Delegate method, object[] args) { this.textBox.GetType().GetMethod("Invoke", new Type[] { typeof(Delegate), typeof(object[]) }).Invoke(this.textBox, new object[] { method, args }); }
        public void Flush()
        {
            this.windowManager.Windows[this.windowName].Visible = true;
        }
        public void Append(string text) { this.windowManager.StatusBar.Text = text; }
        public void Finish() { this.windowManager.Windows[this.windowName].Visible = false; }
        /// <summary>
        /// True when the caller is on a thread other than the one that owns the text box.
        /// </summary>
        public bool HasOutput() { return this.textBox.InvokeRequired; }
        public void Write(CodeIdentifier identifier) { }
        public void Write(string text) { this.textBox.AppendText(text); }
        public void WriteLine(string text)
        {
            this.Write(text);
            // Only an empty string gets no line break.
            if (text.Length > 0)
            {
                this.Write(Environment.NewLine);
            }
        }
    }
}
