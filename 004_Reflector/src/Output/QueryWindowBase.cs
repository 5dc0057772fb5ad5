/*
 * A base for running a configured query. Execute runs Prepare, RunQuery and Finish in that order.
 * Any exception from them goes to HandleError, which writes the message to the default output
 * window and reports a count of 0. Prepare builds the query object from the factory and attaches
 * the assembly manager. For query types other than "Assembly Manager", it also checks that the
 * browser's active item implements the interface registered for that type before handing the item
 * over. A static Completed event receives the result count, and a static busy flag is shared by
 * all runners.
 */
namespace Reflector.Output
{
    using Reflector;
    using Reflector.CodeModel;
    using Reflector.PowerCommands.Configuration.Query;
    using System;
    using System.Runtime.CompilerServices;
    using System.Windows.Forms;

    internal abstract class QueryWindowBase : IExecutable
    {
        protected IOutputWriter DefaultOutput;
        protected IOutputWriter Output;
        protected ReflectorQuery Query;
        protected IAssemblyBrowser AssemblyBrowser;
        protected IAssemblyManager AssemblyManager;
        protected IWindowManager WindowManager;
        protected IAssemblyManagerQuery ActiveQuery;
        /// <summary>
        /// A public static field. Handlers get the int count as the sender argument, not the
        /// runner.
        /// </summary>
        public static EventHandler Completed;
        private static bool isBusy;

        public QueryWindowBase(ReflectorQuery query, IAssemblyManager assemblyManager, IAssemblyBrowser assemblyBrowser, IWindowManager windowManager)
        {
            const string OutputWindowName = "QueryEditorOutputWindow";
            this.AssemblyManager = assemblyManager;
            this.AssemblyBrowser = assemblyBrowser;
            this.WindowManager = windowManager;
            this.Query = query;
            // The default output goes to QueryEditorOutputWindow and is used for errors. Output
            // must be set by a subclass before Prepare uses it.
            this.DefaultOutput = new QueryOutputWindow(windowManager, OutputWindowName);
            return;
        }

        public void Execute()
        {
            try
            {
                this.Prepare();
                this.RunQuery();
                this.Finish();
            }
            catch (Exception exception)
            {
                this.HandleError(exception);
            }
        }

        public static bool IsBusy()
        {
            bool busy = isBusy;
            return busy;
        }

        public IOutputWriter GetOutput()
        {
            IOutputWriter output = this.Output;
            return output;
        }

        public IOutputWriter GetDefaultOutput()
        {
            IOutputWriter output = this.DefaultOutput;
            return output;
        }

        public static void SetBusy(bool busy)
        {
            isBusy = busy;
            return;
        }

        protected virtual void Prepare()
        {
            this.ActiveQuery = AssemblyManagerQueryFactory.CreateInstance(this.Query);
            this.ActiveQuery.AssemblyManager = this.AssemblyManager;
            if (this.Query.QueryType != "Assembly Manager")
            {
                string interfaceName = QueryTypeRegistry.GetInterfaceNames()[this.Query.QueryType];
                // The interface is matched by name with GetInterface. A null active item throws
                // here, and Execute passes that exception to HandleError.
                if (this.AssemblyBrowser.ActiveItem.GetType().GetInterface(interfaceName) == null)
                {
                    throw new ApplicationException("ActiveItem not valid for QueryType");
                }
                ((IHaveActiveItem) this.ActiveQuery).SetActiveItem(this.AssemblyBrowser.ActiveItem);
            }
            SetBusy(false);
            // GetOutput returns the Output field as it is, so the subclass must have assigned it
            // before this base method runs.
            this.GetOutput().Finish();
            this.GetOutput().Append("Executing Query ...");
        }

        protected virtual void Finish()
        {
            return;
        }

        protected virtual void HandleError(Exception exception)
        {
            this.GetDefaultOutput().Clear();
            this.GetDefaultOutput().WriteLine(exception.Message);
            this.GetDefaultOutput().Flush();
            // Completion is raised on failure too, so listeners also hear of failed runs, with a
            // count of 0.
            RaiseCompleted(0);
            return;
        }

        protected static void RaiseCompleted(int count)
        {
            if (Completed != null)
            {
                Completed(count, EventArgs.Empty);
            }
        }

        protected abstract void RunQuery();
    }
}
