/*
 * A tree node for the assembly browser. It keeps the object it shows in the node's Tag, finds
 * services through the provider of the AssemblyTreeView that owns it, and offers empty command
 * hooks (Activate, Execute, QueryStatus, Write) for subclasses to override. A collapsed flag
 * tracks expansion, so PerformExpandItem and PerformCollapseItem each act only when the state
 * really changes. Both paths clear the child nodes before the subclass hook runs, and collapsing
 * also runs OnPrepareItem again so a subclass can rebuild what it shows while collapsed. The
 * protected helpers copy text to the clipboard, open the analyzer or disassembler window, or
 * toggle a subscription for the item's Value.
 */
namespace Reflector.Application.Browser
{
    using Reflector;
    using Reflector.CodeModel;
    using Reflector.Common;
    using Reflector.NS013;
    using Reflector.Review.Data;
    using System;
    using System.Runtime.CompilerServices;
    using System.Windows.Forms;

    public class AssemblyBrowserItem : TreeNode, ICommandTarget, IServiceProvider
    {
        /// <summary>
        /// Starts true because a new node is collapsed; only OnExpandItem sets it to false, and
        /// only OnCollapseItem sets it back.
        /// </summary>
        private bool collapsed = true;

        public virtual void Activate()
        {
        }

        protected void CopyToClipboard(string value)
        {
            XTrace.WriteLog(300);

            try
            {
                // The second argument asks the clipboard to keep the text after the application
                // exits.
                Clipboard.SetDataObject(value, true);
            }
            catch (SystemException exception)
            {
                // A clipboard failure, such as another process holding the clipboard, is shown in
                // a message box and is not passed on to the caller.
                MessageBox.Show(null, exception.Message, StringTable.GetString("ApplicationName"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        public virtual void Execute(string commandName)
        {
        }

        public object GetService(Type serviceType)
        {
            // A node that has not been added to a tree has a null TreeView, and then GetService
            // returns null rather than throwing.
            AssemblyTreeView treeView = (AssemblyTreeView) this.TreeView;
            if (treeView != null)
            {
                IServiceProvider serviceProvider = treeView.ServiceProvider;
                if (serviceProvider != null)
                {
                    return serviceProvider.GetService(serviceType);
                }
            }
            return null;
        }

        protected virtual void OnCollapseItem(EventArgs e)
        {
            // Collapsing throws away the loaded children, prepares the node again, and only then
            // records the collapsed state.
            base.Nodes.Clear();
            this.OnPrepareItem(EventArgs.Empty);
            this.collapsed = true;
        }

        protected virtual void OnExpandItem(EventArgs e)
        {
            this.collapsed = false;
        }

        protected virtual void OnPrepareItem(EventArgs e)
        {
        }

        public void PerformCollapseItem()
        {
            // This guard stops repeated collapse requests from clearing and rebuilding a node that
            // is already collapsed.
            if (!this.collapsed)
            {
                this.OnCollapseItem(EventArgs.Empty);
            }
        }

        public void PerformExpandItem()
        {
            if (this.collapsed)
            {
                // Children left by OnPrepareItem are removed before OnExpandItem fills the node.
                // An override must call the base, or the node stays marked as collapsed.
                base.Nodes.Clear();
                this.OnExpandItem(EventArgs.Empty);
            }
        }

        public void PerformPrepareItem()
        {
            // Unlike the Perform methods above, this runs whatever the collapsed flag says and
            // leaves the flag unchanged.
            base.Nodes.Clear();
            this.OnPrepareItem(EventArgs.Empty);
        }

        public virtual bool QueryStatus(string commandName)
        {
            return false;
        }

        protected void ShowAnalyzer()
        {
            XTrace.WriteLog(298);
            // The window manager is looked up on each call, and the method does nothing if it is
            // missing. The content of the AnalyzerWindow entry is cast to FrmAnalyzer, so the
            // item's Value is added before the window is shown.
            IWindowManager service = (IWindowManager) this.GetService(typeof(IWindowManager));
            if (service != null)
            {
                ((Reflector.Analyzer.FrmAnalyzer) service.Windows["AnalyzerWindow"].Content).Add(this.Value);
                service.Windows["AnalyzerWindow"].Visible = true;
            }
        }

        protected void ShowDisassembler()
        {
            XTrace.WriteLog(297);
            IWindowManager service = (IWindowManager) this.GetService(typeof(IWindowManager));
            if (service != null)
            {
                IWindow window = service.Windows["DisassemblerWindow"];
                Reflector.Documentation.DisassemblerPanel content = (Reflector.Documentation.DisassemblerPanel) window.Content;
                content.ActiveLanguage = null;
                window.Visible = true;
                window.Focus();
            }
        }

        protected void ToggleBookmark()
        {
            XTrace.WriteLog(299);

            var subscriptionSource = (ISubscriptionSource)this.GetService(typeof(ISubscriptionSource));
            if (subscriptionSource != null)
            {
                // The identifier string built from Value is removed if the subscription set
                // already holds it, and added otherwise.
                var identifier = new CodeIdentifier(Value);

                if (subscriptionSource.GetSubscriptions().Contains(identifier.Identifier))
                {
                    subscriptionSource.GetSubscriptions().Remove(identifier.Identifier);
                }
                else
                {
                    subscriptionSource.GetSubscriptions().Add(identifier.Identifier);
                }
            }
        }

        public virtual void Write(IFormatter formatter, ILanguage language, ILanguageWriterConfiguration configuration)
        {
        }

        public virtual string CommandBar
        {
            get
            {
                return "Browser.Default";
            }
        }

        /// <summary>
        /// Value is another name for the TreeNode Tag, so setting either one changes the other.
        /// </summary>
        public object Value
        {
            get
            {
                return this.Tag;
            }
            set
            {
                this.Tag = value;
            }
        }
    }
}
