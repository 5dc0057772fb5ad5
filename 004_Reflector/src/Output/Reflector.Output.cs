/*
 * Sends query results to an output. QueryOutputWriter writes text to a stream and status messages
 * to the status bar, and ignores the other output calls. QueryRunner clears its output window,
 * runs the active query's console execution on a thread-pool thread and writes each result line.
 * The worker either writes lines directly or, when the output reports HasOutput, hands
 * WriteResults to the output's Invoke. Both paths return early when the base window reports busy;
 * otherwise they raise completion with the number of lines written.
 */
namespace Reflector.Output {
    internal class QueryOutputWriter : IOutputWriter {
        private IWindowManager windowManager;
        private System.IO.StreamWriter writer;
        public QueryOutputWriter(IWindowManager windowManager, System.IO.StreamWriter writer) {
            this.windowManager = windowManager;
            this.writer = writer;
        }
        public void Clear() {
        }
        public void Invoke(System.Delegate method, object[] args) {
        }
        public void Flush() {
        }
        public void Append(string text) {
            // Only the status bar text changes; nothing is written to the stream.
            windowManager.StatusBar.Text = text;
        }
        public void Finish() {
        }
        /// <summary>
        /// Always false, so a runner given this writer writes lines directly on its worker thread
        /// rather than through Invoke.
        /// </summary>
        public bool HasOutput() {
            return false;
        }
        public void Write(Reflector.Review.Data.CodeIdentifier identifier) {
        }
        public void Write(string text) {
            writer.Write(text);
        }
        public void WriteLine(string text) {
            writer.WriteLine(text);
        }
    }
    internal class QueryRunner : QueryWindowBase {
        private QueryRunner.WriteResultsCallback writeResultsCallback;
        public QueryRunner(Reflector.PowerCommands.Configuration.Query.ReflectorQuery query, Reflector.CodeModel.IAssemblyManager assemblyManager, IAssemblyBrowser assemblyBrowser, IWindowManager windowManager) : base(query, assemblyManager, assemblyBrowser, windowManager) {
            writeResultsCallback = new QueryRunner.WriteResultsCallback(WriteResults);
            Output = new QueryOutputWindow(windowManager, "QueryEditorOutputWindow");
        }
        /// <summary>
        /// Clears and flushes the output before queuing, then passes the query's console results to
        /// the worker as its state.
        /// </summary>
        protected override void RunQuery() {
            GetOutput().Clear();
            GetOutput().Flush();
            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(RunQuery), ActiveQuery.ExecuteQueryForConsole());
        }
        protected override void Finish() {
        }
        private static void WriteResults(IOutputWriter output, System.Collections.Generic.IEnumerable<string> results) {
            int count = 0;
            foreach (string line in results) {
                // Returning while busy skips RaiseCompleted, so an interrupted run reports no
                // count.
                if (QueryWindowBase.IsBusy()) {
                    return;
                }
                output.WriteLine(line);
                // DoEvents lets pending window messages run between lines on the Invoke path.
                System.Windows.Forms.Application.DoEvents();
                count++;
            }
            QueryWindowBase.RaiseCompleted(count);
        }
        /// <summary>
        /// Receives the results queued by the overriding RunQuery; the direct path writes lines
        /// without DoEvents and then reports the count itself.
        /// </summary>
        private void RunQuery(object state) {
            System.Collections.Generic.IEnumerable<string> results = state as System.Collections.Generic.IEnumerable<string>;
            if (GetOutput().HasOutput()) {
                GetOutput().Invoke(writeResultsCallback, new object[] { GetOutput(), results });
                return;
            }
            int count = 0;
            foreach (string line in results) {
                if (QueryWindowBase.IsBusy()) {
                    return;
                }
                GetOutput().WriteLine(line);
                count++;
            }
            QueryWindowBase.RaiseCompleted(count);
        }
        private delegate void WriteResultsCallback(IOutputWriter output, System.Collections.Generic.IEnumerable<string> query);
    }
}
