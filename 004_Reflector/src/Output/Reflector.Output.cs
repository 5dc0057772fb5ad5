namespace Reflector.Output {
    /// <summary>
    /// Writer that sends text to a stream and status messages to the status bar; clearing and
    /// invoking do nothing.
    /// </summary>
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
            windowManager.StatusBar.Text = text;
        }
        public void Finish() {
        }
        /// <summary>
        /// Always false, so the runner writes on the worker thread instead of marshaling.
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
            f000ce2 = new QueryOutputWindow(windowManager, "QueryEditorOutputWindow");
        }
        /// <summary>
        /// The query runs on a thread-pool thread; output is cleared first so old results do not
        /// mix with new ones.
        /// </summary>
        protected override void StartQueryWorker() {
            m000715().Clear();
            m000715().Flush();
            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(RunQuery), f000ce7.ExecuteQueryForConsole());
        }
        protected override void OnQueryCompleted() {
        }
        /// <summary>
        /// Called on the output window's thread; DoEvents after each line keeps the UI responsive
        /// while results stream in.
        /// </summary>
        private static void WriteResults(IOutputWriter output, System.Collections.Generic.IEnumerable<string> results) {
            int count = 0;
            foreach (string line in results) {
                // A cancel request stops output without reporting a count.
                if (QueryWindowBase.m0002fa()) {
                    return;
                }
                output.WriteLine(line);
                System.Windows.Forms.Application.DoEvents();
                count++;
            }
            QueryWindowBase.m0007a8(count);
        }
        private void RunQuery(object state) {
            System.Collections.Generic.IEnumerable<string> results = state as System.Collections.Generic.IEnumerable<string>;
            // Output that needs the UI thread is written through the marshaled callback instead of
            // directly.
            if (m000715().HasOutput()) {
                m000715().Invoke(writeResultsCallback, new object[] { m000715(), results });
                return;
            }
            int count = 0;
            foreach (string line in results) {
                if (QueryWindowBase.m0002fa()) {
                    return;
                }
                m000715().WriteLine(line);
                count++;
            }
            QueryWindowBase.m0007a8(count);
        }
        private delegate void WriteResultsCallback(IOutputWriter output, System.Collections.Generic.IEnumerable<string> query);
    }
}
