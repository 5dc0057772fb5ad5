/*
 * Runs a query for the list view. Prepare points the output at a writer over the list window.
 * RunQuery writes each CodeIdentifier the query returns to that writer, flushes it, and reports
 * how many it wrote.
 */
namespace Reflector.Output
{
    using Reflector;
    using Reflector.CodeModel;
    using Reflector.PowerCommands.Configuration.Query;
    using Reflector.Review.Data;

    /// <summary>
    /// Query runner for the "Linked List View" output: the code identifiers of the result go to
    /// the query results window.
    /// </summary>
    internal class QueryListExecutor : QueryWindowBase
    {
        public QueryListExecutor(ReflectorQuery query, IAssemblyManager assemblyManager, IAssemblyBrowser assemblyBrowser, IWindowManager windowManager) : base(query, assemblyManager, assemblyBrowser, windowManager)
        {
        }

        protected override void Prepare()
        {
            // The window name comes from QueryCommandInitializer, and PackageController.Unload
            // removes the window by the same name.
            this.Output = new WindowWriter(this.WindowManager, QueryCommandInitializer.ListWindowName);
            base.Prepare();
        }

        protected override void RunQuery()
        {
            int count = 0;
            // Clearing first makes each run replace the previous list. A query with no results
            // leaves an empty window and reports a count of 0.
            this.GetOutput().Clear();
            foreach (CodeIdentifier identifier in this.ActiveQuery.ExecuteQueryForListView())
            {
                this.GetOutput().Write(identifier);
                count++;
            }
            this.GetOutput().Flush();
            QueryWindowBase.RaiseCompleted(count);
        }
    }
}
