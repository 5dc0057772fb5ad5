/*
 * A query runner that writes console-style query results to a text file the user picks. Prepare
 * shows a save dialog, creates the file, wraps the writer in the output, and then runs the base
 * preparation. RunQuery writes and counts each result line, disposes the writer, and reports the
 * count through RaiseCompleted.
 */
namespace Reflector.Output
{
    using Reflector;
    using Reflector.CodeModel;
    using Reflector.PowerCommands.Configuration.Query;
    using System.IO;
    using System.Windows.Forms;

    internal class QueryToFileExecutor : QueryWindowBase
    {
        private string fileName;
        private StreamWriter writer;

        public QueryToFileExecutor(ReflectorQuery query, IAssemblyManager assemblyManager, IAssemblyBrowser assemblyBrowser, IWindowManager windowManager) : base(query, assemblyManager, assemblyBrowser, windowManager)
        {
            return;
        }

        protected override void RunQuery()
        {
            int count = 0;
            // If the dialog was cancelled there is no writer, so no lines are written and the
            // count reported is 0.
            if (this.writer != null)
            {
                try
                {
                    foreach (string line in this.ActiveQuery.ExecuteQueryForConsole())
                    {
                        this.writer.WriteLine(line);
                        count++;
                    }
                }
                finally
                {
                    // The writer is disposed in finally so the file is closed even when the
                    // query's enumeration throws.
                    this.writer.Dispose();
                }
            }
            QueryWindowBase.RaiseCompleted(count);
        }

        protected override void Prepare()
        {
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.AddExtension = true;
            dialog.DefaultExt = ".txt";
            dialog.Filter = "Text files (*.txt)|*.txt";
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                this.fileName = dialog.FileName;
                this.writer = File.CreateText(dialog.FileName);
            }
            this.Output = new QueryOutputWriter(this.WindowManager, this.writer);
            base.Prepare();
            return;
        }
    }
}
