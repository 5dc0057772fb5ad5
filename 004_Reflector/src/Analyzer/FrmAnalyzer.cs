/*
 * Provides an analysis window: a control wrapping a tree view whose roots are code-model items
 * (types, members, assemblies, modules, namespaces), each expanding into query nodes such as
 * Depends On, Used By, Exposed By, Instantiated By, Assigned By and P/Invoke Imports. A factory
 * picks the item node class from the interfaces the value implements, and each item node's
 * LoadChildren attaches the query nodes that suit it. Expanding a query node starts its search on
 * a thread-pool thread. The tree view keeps one current query and cancels the previous one first.
 * Workers post progress to a status-bar progress bar and hand finished child nodes back to the UI
 * thread through Invoke, and several searches swap in a wrapped assembly resolver for their
 * duration.
 */
namespace Reflector.Analyzer
{
    using Reflector;
    using Reflector.CodeModel;
    using Reflector.Common;
    using System;
    using System.Collections;
    using System.Drawing;
    using System.Globalization;
    using System.IO;
    using System.Resources;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;

    /// <summary>
    /// Outer control that fills its parent and holds nothing but the analyzer tree. Items added
    /// here are forwarded to the tree. Taking the control off its parent clears all analysis, and a
    /// visibility change while it still has a parent hands focus to the tree.
    /// </summary>
    internal class FrmAnalyzer : Control
    {
        /// <summary>
        /// The only child control; all roots, the context menu and the running query belong to it.
        /// </summary>
        private AnalyzerTreeView tree;

        public FrmAnalyzer(IAssemblyBrowser browser, IAssemblyManager assemblyManager, ICommandBarManager commandBarManager, IWindowManager windowManager)
        {
            this.TabStop = false;
            this.Dock = DockStyle.Fill;
            this.tree = new AnalyzerTreeView(browser, assemblyManager, commandBarManager, windowManager);
            this.Controls.Add(this.tree);
        }

        public void Add(object value)
        {
            this.tree.Add(value);
        }

        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);
            // Removal from the window cancels any running query and drops every root, so the next
            // time the window is shown the tree starts empty.
            if (this.Parent == null)
            {
                this.tree.ResetAnalysis();
            }
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // The test is on Parent, not on the new Visible value; Activate itself does nothing
            // while the tree is hidden, so hiding the control is harmless.
            if (this.Parent != null)
            {
                this.tree.Activate();
            }
        }

        /// <summary>
        /// Tree view that owns the analysis. It holds the services handed down from FrmAnalyzer,
        /// builds the context menu and routes keys and mouse clicks. Through currentUpdater it
        /// tracks the single BackgroundTreeNode whose search is running. Query nodes reach the
        /// window manager and assembly manager by casting their TreeView to this class, so they
        /// only work inside it.
        /// </summary>
        private class AnalyzerTreeView : TreeView
        {
            private IAssemblyBrowser browser;
            private IAssemblyManager assemblyManager;
            private IWindowManager windowManager;
            /// <summary>
            /// Kept so OnAfterSelect can enable Remove only while a root node is selected.
            /// </summary>
            private ICommandBarButton buttonRemove;
            /// <summary>
            /// Null until a query is expanded and again after a reset or removal; it changes only
            /// through SetCurrentUpdater, so the cancel-then-start order is always kept.
            /// </summary>
            private BackgroundTreeNode currentUpdater;

            public AnalyzerTreeView(IAssemblyBrowser browser, IAssemblyManager assemblyManager, ICommandBarManager commandBarManager, IWindowManager windowManager)
            {
                this.browser = browser;
                this.assemblyManager = assemblyManager;
                this.windowManager = windowManager;

                this.Dock = DockStyle.Fill;
                this.HotTracking = true;
                this.HideSelection = false;
                this.ShowLines = false;
                // Every ImageIndex set by the node classes below indexes into this shared list.
                this.ImageList = BrowserImages.CreateImageList();

                // The menu is registered under the window's name. Ctrl+C copies, Delete removes
                // and Go To Member navigates. The cast to ContextMenu relies on the command bar
                // returned here being one.
                ICommandBar contextMenu = commandBarManager.CommandBars.AddContextMenu("AnalyzerWindow");
                contextMenu.Items.AddButton("&Copy", CommandBarImages.GetIcon4(), new EventHandler(this.OnCopyExecute), Keys.Control | Keys.C);
                this.buttonRemove = contextMenu.Items.AddButton("&Remove", CommandBarImages.GetIcon6(), new EventHandler(this.OnRemoveExecute), Keys.Delete);
                contextMenu.Items.AddSeparator();
                contextMenu.Items.AddButton("Go To &Member", new EventHandler(this.OnGoToMemberExecute));
                this.ContextMenu = (ContextMenu) contextMenu;
            }

            /// <summary>
            /// Gives the tree keyboard focus and, when there are roots, selects the first one so
            /// Return, Space and the menu shortcuts have a target at once.
            /// </summary>
            public void Activate()
            {
                if (this.Visible)
                {
                    this.Focus();
                    if (this.Nodes.Count > 0)
                    {
                        this.SelectedNode = this.Nodes[0];
                    }
                }
            }

            /// <summary>
            /// Null is ignored. A value already shown as a root (compared with Equals against each
            /// root's Value) is only selected, so adding the same item twice never duplicates it. A
            /// new value is turned into a node by the factory, and LoadChildren(null) attaches its
            /// query nodes with no assembly restriction, so their searches cover every loaded
            /// assembly.
            /// </summary>
            public void Add(object value)
            {
                if (value != null)
                {
                    int i;

                    for (i = 0; i < this.Nodes.Count; i++)
                    {
                        AnalyzerTreeNode node = this.Nodes[i] as AnalyzerTreeNode;
                        if ((node != null) && (node.Value.Equals(value)))
                        {
                            this.SelectedNode = node;
                            return;
                        }
                    }

                    // The current resolver is saved so the finally block can put it back even when
                    // building the node throws.
                    IAssemblyResolver resolver = this.assemblyManager.Resolver;
                    try
                    {
                        this.BeginUpdate();
                        // The wrapper is installed while the node is built because the node
                        // constructors call Resolve on types and members.
                        this.assemblyManager.Resolver = new AssemblyResolverWrapper(resolver);
                        try
                        {
                            AnalyzerTreeNode node = AnalyzerTreeNodeFactory.CreateNode(value);
                            node.LoadChildren(null);
                            this.Nodes.Add(node);
                        }
                        catch (NullReferenceException exception)
                        {
                            // A NullReferenceException raised while building becomes a root that
                            // shows its message. Any other exception, such as the factory's
                            // NotSupportedException, leaves the method after the finally block has
                            // restored the resolver and ended the update.
                            this.Nodes.Add(new ExceptionTreeNode(exception));
                        }
                    }
                    finally
                    {
                        this.assemblyManager.Resolver = resolver;
                        this.EndUpdate();
                    }
                }
            }

            /// <summary>
            /// Cancelling comes first because Cancel waits for the worker and then edits the query
            /// node's children; clearing the roots afterwards discards everything.
            /// </summary>
            public void ResetAnalysis()
            {
                this.SetCurrentUpdater(null);
                this.Nodes.Clear();
            }

            private void OnRemoveExecute(object sender, EventArgs e)
            {
                // IndexOf searches only the root collection, so -1 covers both no selection and a
                // nested selection, and only whole roots can be removed.
                int index = this.Nodes.IndexOf(this.SelectedNode);
                if (index != -1)
                {
                    // Any running query is cancelled before the removal, whichever root it belongs
                    // to.
                    this.SetCurrentUpdater(null);
                    this.Nodes.RemoveAt(index);
                    if (this.Nodes.Count > 0)
                    {
                        // The next root takes the removed one's place, or the new last root when
                        // the last was removed. For example, with three roots and index 2 removed,
                        // two remain, 2 is not below 2, and Nodes[1] is selected.
                        this.SelectedNode = (index < this.Nodes.Count) ? this.Nodes[index] : this.Nodes[index - 1];
                    }
                }
            }

            internal IWindowManager GetWindowManager()
            {
                return this.windowManager;
            }

            /// <summary>
            /// Passing the current node again does nothing, so re-expanding a running query does
            /// not restart it. Otherwise the old query is cancelled (Cancel blocks until its worker
            /// finishes), the new node is stored and then started. Passing null only cancels.
            /// </summary>
            private void SetCurrentUpdater(BackgroundTreeNode updater)
            {
                if (updater != this.currentUpdater)
                {
                    if (this.currentUpdater != null)
                    {
                        this.currentUpdater.Cancel();
                    }
                    this.currentUpdater = updater;
                if (this.currentUpdater != null)
                {
                    this.currentUpdater.Start();
                }
                }
            }

            /// <summary>
            /// Navigates the main browser to the selected item's Value. Query and placeholder nodes
            /// are not AnalyzerTreeNodes and are ignored.
            /// </summary>
            private void OnGoToMemberExecute(object sender, EventArgs e)
            {
                AnalyzerTreeNode node = this.SelectedNode as AnalyzerTreeNode;
                if (node != null)
                {
                    this.browser.ActiveItem = node.Value;
                }
            }

            /// <summary>
            /// The selection only gates the command: the whole tree is written, root by root, not
            /// just the selected branch.
            /// </summary>
            private void OnCopyExecute(object sender, EventArgs e)
            {
                if (this.SelectedNode != null)
                {
                    using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture))
                    {
                        this.Write(writer, string.Empty, this.Nodes);
                        try
                        {
                            // Passing true keeps the text on the clipboard after the application
                            // exits. A failure to reach the clipboard surfaces as a
                            // SystemException and is reported in a message box titled with the
                            // application name.
                            Clipboard.SetDataObject(writer.ToString(), true);
                        }
                        catch (SystemException exception)
                        {
                            MessageBox.Show(null, exception.Message, StringTable.GetString("ApplicationName"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        }
                    }
                }
            }

            protected override void OnAfterSelect(TreeViewEventArgs e)
            {
                // Keeps Remove in step with OnRemoveExecute, which acts only on root nodes.
                this.buttonRemove.Enabled = this.Nodes.IndexOf(e.Node) != -1;
                base.OnAfterSelect(e);
            }

            /// <summary>
            /// Query nodes carry a placeholder child so the tree offers to expand them. Expanding
            /// one makes it the current updater, which cancels any other running search and starts
            /// this one. Item nodes expand normally.
            /// </summary>
            protected override void OnBeforeExpand(TreeViewCancelEventArgs e)
            {
                base.OnBeforeExpand(e);
                BackgroundTreeNode updater = e.Node as BackgroundTreeNode;
                if (updater != null)
                {
                    this.SetCurrentUpdater(updater);
                }
            }

            protected override void OnKeyDown(KeyEventArgs e)
            {
                // Ctrl+Alt+G toggles the connecting lines, which the constructor turns off.
                if (e.KeyData == (Keys.Control | Keys.Alt | Keys.G))
                {
                    this.ShowLines = !this.ShowLines;
                    e.Handled = true;
                }
                base.OnKeyDown(e);
            }

            /// <summary>
            /// Left and right presses select the node under the cursor, so context-menu commands
            /// act on the clicked node and not on an earlier selection. Clicks on empty space keep
            /// the current selection.
            /// </summary>
            protected override void OnMouseDown(MouseEventArgs e)
            {
                base.OnMouseDown(e);
                if ((e.Button == MouseButtons.Left) || (e.Button == MouseButtons.Right))
                {
                    TreeNode nodeAt = this.GetNodeAt(e.X, e.Y);
                    if (nodeAt != null)
                    {
                        this.SelectedNode = nodeAt;
                    }
                }
            }

            /// <summary>
            /// Return toggles expansion of an item or query node; on a collapsed query node this
            /// fires OnBeforeExpand and starts its search. Space navigates the browser to the
            /// selected item. Placeholder nodes and all other keys fall through to the base
            /// handling.
            /// </summary>
            protected override bool ProcessDialogKey(Keys keyData)
            {
                if (keyData == Keys.Return)
                {
                    AnalyzerTreeNode node = this.SelectedNode as AnalyzerTreeNode;
                    if (node != null)
                    {
                        node.Toggle();
                        return true;
                    }
                    BackgroundTreeNode updater = this.SelectedNode as BackgroundTreeNode;
                    if (updater != null)
                    {
                        updater.Toggle();
                        return true;
                    }
                }
                if (keyData == Keys.Space)
                {
                    AnalyzerTreeNode node2 = this.SelectedNode as AnalyzerTreeNode;
                    if (node2 != null)
                    {
                        this.browser.ActiveItem = node2.Value;
                        return true;
                    }
                }
                return base.ProcessDialogKey(keyData);
            }

            /// <summary>
            /// One message number, 0x14, is swallowed here and never reaches the base window
            /// procedure; every other message passes through.
            /// </summary>
            protected override void WndProc(ref Message m)
            {
                if (m.Msg != 0x14)
                {
                    base.WndProc(ref m);
                }
            }

            /// <summary>
            /// Writes nodes depth first, one line each, adding a tab to the prefix per level.
            /// Children of collapsed nodes are left out. For example, an expanded root "A" with one
            /// child "B" gives "A" and then a tab followed by "B".
            /// </summary>
            private void Write(StringWriter writer, string prefix, TreeNodeCollection nodes)
            {
                foreach (TreeNode node in nodes)
                {
                    writer.Write(prefix);
                    writer.Write(node.Text);
                    writer.WriteLine();
                    if (node.IsExpanded)
                    {
                        this.Write(writer, prefix + "\t", node.Nodes);
                    }
                }
            }

            internal IAssemblyManager AssemblyManager
            {
                get
                {
                    return this.assemblyManager;
                }
            }
        }

        /// <summary>
        /// Base for item nodes. Value holds the code-model object the node stands for, and
        /// LoadChildren attaches query nodes, passing its argument on so searches can be limited to
        /// one assembly. Bare instances also serve as placeholder children of query nodes.
        /// </summary>
        private class AnalyzerTreeNode : TreeNode, IComparable
        {
            private object value;

            /// <summary>
            /// Orders nodes by their Text through string.CompareTo, so ArrayList.Sort in the
            /// analyses lists results alphabetically by display name. Any other object sorts after
            /// this node.
            /// </summary>
            public int CompareTo(object value)
            {
                AnalyzerTreeNode node = value as AnalyzerTreeNode;
                if (node != null)
                {
                    return this.Text.CompareTo(node.Text);
                }
                return -1;
            }

            /// <summary>
            /// The default adds nothing, so exception, property, event and placeholder nodes get no
            /// query children from it.
            /// </summary>
            public virtual void LoadChildren(object assembly)
            {
            }

            public object Value
            {
                get
                {
                    return this.value;
                }
                set
                {
                    this.value = value;
                }
            }

            public AnalyzerTreeNode()
            {
            }
        }

        /// <summary>
        /// An assembly node uses one fixed image, switched to another when the value is an
        /// IAssembly whose Status is non-empty. A null reference still gives a node, with null
        /// Value and no text or image.
        /// </summary>
        private class AssemblyTreeNode : AnalyzerTreeNode
        {
            public AssemblyTreeNode(IAssemblyReference assembly)
            {
                this.Value = assembly;
                if (assembly != null)
                {
                    this.Text = assembly.Name;
                    this.ImageIndex = this.SelectedImageIndex = 0x97;
                    IAssembly assembly2 = assembly as IAssembly;
                    if ((assembly2 != null) && ((assembly2.Status != null) && (assembly2.Status.Length > 0)))
                    {
                        this.ImageIndex = this.SelectedImageIndex = 0xa6;
                    }
                }
            }

            /// <summary>
            /// The argument is ignored. Both queries act only when Value is an IAssembly; a plain
            /// assembly reference yields no Depends On search and an empty P/Invoke list.
            /// </summary>
            public override void LoadChildren(object assembly)
            {
                this.Nodes.Add(new DependsOnTreeNode(this.Value));
                this.Nodes.Add(new PInvokeImportsTreeNode(this.Value));
            }
        }

        /// <summary>
        /// A module reference or a bare name. The name form has a null Value and serves as a
        /// P/Invoke group header keyed by library name.
        /// </summary>
        private class ModuleTreeNode : AnalyzerTreeNode
        {
            public ModuleTreeNode(IModuleReference module)
            {
                this.Value = module;
                this.Text = module.Name;
                this.ImageIndex = this.SelectedImageIndex = 0x99;
            }

            public ModuleTreeNode(string name)
            {
                this.Value = null;
                this.Text = name;
                this.ImageIndex = this.SelectedImageIndex = 0x99;
            }

            /// <summary>
            /// As with assemblies, both queries act only when Value is an IModule.
            /// </summary>
            public override void LoadChildren(object assembly)
            {
                this.Nodes.Add(new DependsOnTreeNode(this.Value));
                this.Nodes.Add(new PInvokeImportsTreeNode(this.Value));
            }
        }

        /// <summary>
        /// Namespaces get only a Depends On query.
        /// </summary>
        private class NamespaceTreeNode : AnalyzerTreeNode
        {
            public NamespaceTreeNode(INamespace value)
            {
                this.Value = value;
                this.Text = value.Name;
                this.ImageIndex = this.SelectedImageIndex = 1;
            }

            public override void LoadChildren(object assembly)
            {
                INamespace namespaceDeclaration = this.Value as INamespace;
                if (namespaceDeclaration != null)
                {
                    this.Nodes.Add(new DependsOnTreeNode(namespaceDeclaration));
                }
            }
        }

        /// <summary>
        /// A type that resolves takes its image and colour from ImageIndexResolver; one that does
        /// not gets a fixed image and the default colour.
        /// </summary>
        private class TypeTreeNode : AnalyzerTreeNode
        {
            public TypeTreeNode(ITypeReference type)
            {
                this.Value = type;
                this.Text = NameFormatter.FormatTypeName(type);
                if (type.Resolve() != null)
                {
                    this.ImageIndex = this.SelectedImageIndex = ImageIndexResolver.GetTypeImageIndex(type);
                    this.ForeColor = Color.FromArgb(ImageIndexResolver.GetEffectiveTypeColorIndex(type));
                }
                else
                {
                    this.ImageIndex = this.SelectedImageIndex = 0xa6;
                }
            }

            /// <summary>
            /// The assembly argument limits Used By, Exposed By and Instantiated By to that
            /// assembly; Depends On is built from the type alone.
            /// </summary>
            public override void LoadChildren(object assembly)
            {
                ITypeReference value = this.Value as ITypeReference;
                if (value != null)
                {
                    this.Nodes.Add(new DependsOnTreeNode(value));
                    this.Nodes.Add(new UsedByTreeNode(value, assembly));
                    this.Nodes.Add(new ExposedByTreeNode(value, assembly));
                    this.Nodes.Add(new InstantiatedByTreeNode(value, assembly));
                }
            }
        }

        private class MemberTreeNode : AnalyzerTreeNode
        {
            public MemberTreeNode()
            {
            }
        }

        /// <summary>
        /// A method that does not resolve gets a fixed image and an error child at once;
        /// LoadChildren later adds its query nodes after that child.
        /// </summary>
        private class MethodTreeNode : MemberTreeNode
        {
            public MethodTreeNode(IMethodReference method)
            {
                this.Value = method;
                this.Text = NameFormatter.FormatMemberName(method);
                if (method.Resolve() != null)
                {
                    this.ImageIndex = this.SelectedImageIndex = ImageIndexResolver.GetMemberImageIndex(method);
                    this.ForeColor = Color.FromArgb(ImageIndexResolver.GetEffectiveMemberColorIndex(method));
                }
                else
                {
                    this.ImageIndex = this.SelectedImageIndex = 0xa6;
                    ExceptionTreeNode node = new ExceptionTreeNode(new InvalidOperationException("Method can not be resolved."));
                    this.Nodes.Add(node);
                }
            }

            /// <summary>
            /// Methods get Depends On and Used By; the assembly argument limits only Used By.
            /// </summary>
            public override void LoadChildren(object assembly)
            {
                IMethodReference value = this.Value as IMethodReference;
                if (value != null)
                {
                    this.Nodes.Add(new DependsOnTreeNode(value));
                    this.Nodes.Add(new UsedByTreeNode(value, assembly));
                }
            }
        }

        /// <summary>
        /// Fields get Used By and Assigned By, both limited by the assembly argument when one is
        /// given.
        /// </summary>
        private class FieldTreeNode : MemberTreeNode
        {
            public FieldTreeNode(IFieldReference field)
            {
                this.Value = field;
                this.Text = NameFormatter.FormatMemberName(field);
                if (field.Resolve() != null)
                {
                    this.ImageIndex = this.SelectedImageIndex = ImageIndexResolver.GetMemberImageIndex(field);
                    this.ForeColor = Color.FromArgb(ImageIndexResolver.GetEffectiveMemberColorIndex(field));
                }
                else
                {
                    this.ImageIndex = this.SelectedImageIndex = 0xa6;
                    ExceptionTreeNode node = new ExceptionTreeNode(new InvalidOperationException("Field can not be resolved."));
                    this.Nodes.Add(node);
                }
            }

            public override void LoadChildren(object assembly)
            {
                IFieldReference value = this.Value as IFieldReference;
                if (value != null)
                {
                    this.Nodes.Add(new UsedByTreeNode(value, assembly));
                    this.Nodes.Add(new AssignedByTreeNode(value, assembly));
                }
            }
        }

        /// <summary>
        /// Image and colour come from ImageIndexResolver without a resolve check. Accessor nodes
        /// are built in the constructor, each with its own query children. Because they are loaded
        /// with null, accessor searches cover all assemblies even under a node limited to one.
        /// </summary>
        private sealed class PropertyTreeNode : MemberTreeNode
        {
            public PropertyTreeNode(IPropertyReference property)
            {
                this.Value = property;
                this.Text = NameFormatter.FormatMemberName(property);
                this.ImageIndex = this.SelectedImageIndex = ImageIndexResolver.GetMemberImageIndex(property);
                this.ForeColor = Color.FromArgb(ImageIndexResolver.GetEffectiveMemberColorIndex(property));
                // A property that does not resolve gets no accessor nodes, as in EventTreeNode.
                IPropertyDeclaration declaration = property.Resolve();
                if ((declaration != null) && (declaration.GetMethod != null))
                {
                    MethodTreeNode node = new MethodTreeNode(declaration.GetMethod.Resolve());
                    node.LoadChildren(null);
                    this.Nodes.Add(node);
                }
                if ((declaration != null) && (declaration.SetMethod != null))
                {
                    MethodTreeNode node2 = new MethodTreeNode(declaration.SetMethod.Resolve());
                    node2.LoadChildren(null);
                    this.Nodes.Add(node2);
                }
            }
        }

        /// <summary>
        /// Built like PropertyTreeNode: the add, remove and invoke methods, in that order, become
        /// method nodes with their own query children, each loaded with no assembly limit.
        /// </summary>
        private sealed class EventTreeNode : MemberTreeNode
        {
            public EventTreeNode(IEventReference eventReference)
            {
                this.Value = eventReference;
                this.Text = NameFormatter.FormatMemberName(eventReference);
                this.ImageIndex = this.SelectedImageIndex = ImageIndexResolver.GetMemberImageIndex(eventReference);
                this.ForeColor = Color.FromArgb(ImageIndexResolver.GetEffectiveMemberColorIndex(eventReference));
                IEventDeclaration declaration = eventReference.Resolve();
                if (declaration != null)
                {
                    if (declaration.AddMethod != null)
                    {
                        MethodTreeNode node = new MethodTreeNode(declaration.AddMethod.Resolve());
                        node.LoadChildren(null);
                        this.Nodes.Add(node);
                    }
                    if (declaration.RemoveMethod != null)
                    {
                        MethodTreeNode node2 = new MethodTreeNode(declaration.RemoveMethod.Resolve());
                        node2.LoadChildren(null);
                        this.Nodes.Add(node2);
                    }
                    if (declaration.InvokeMethod != null)
                    {
                        MethodTreeNode node3 = new MethodTreeNode(declaration.InvokeMethod.Resolve());
                        node3.LoadChildren(null);
                        this.Nodes.Add(node3);
                    }
                }
            }
        }

        /// <summary>
        /// Shows an exception's message with a fixed image. Value holds the exception, so Equals
        /// checks in Add compare against it.
        /// </summary>
        private sealed class ExceptionTreeNode : AnalyzerTreeNode
        {
            public ExceptionTreeNode(Exception exception)
            {
                this.Value = exception;
                this.ImageIndex = this.SelectedImageIndex = 0xa6;
                this.Text = exception.Message;
            }
        }

        /// <summary>
        /// Query node whose search runs off the UI thread. Start clears the node, switches its
        /// image, copies the services from its AnalyzerTreeView and runs the subclass's Analyze on
        /// a thread-pool thread. Analyze must poll IsCancelled, report progress with ReportProgress
        /// and hand its nodes to ReportResults, which places them on the UI thread. Cancel waits
        /// for the worker and restores the node's collapsed, expandable state.
        /// </summary>
        private abstract class BackgroundTreeNode : TreeNode
        {
            /// <summary>
            /// Created on the UI thread on the first progress update and removed at 100.
            /// </summary>
            private ProgressBar progressBar;
            /// <summary>
            /// Last value passed to ReportProgress; repeated values are skipped, and OnShowProgress
            /// reads it to decide when to create or remove the bar.
            /// </summary>
            private int currentProgress;
            /// <summary>
            /// Async result of the running worker, polled by Cancel.
            /// </summary>
            private IAsyncResult result;
            private IWindowManager windowManager;
            private IAssemblyManager assemblyManager;
            /// <summary>
            /// Raised to 1 while Cancel waits and dropped back afterwards; IsCancelled tests for
            /// exactly 1.
            /// </summary>
            private int cancelState;

            public BackgroundTreeNode()
            {
                this.ImageIndex = this.SelectedImageIndex = 0xa4;
            }

            protected abstract void Analyze();

            /// <summary>
            /// Acts only while a worker is running. Setting the cancel state makes the worker's
            /// loop stop. Messages are pumped while waiting because the worker's ReportResults
            /// blocks in Invoke until the UI thread processes it; a plain wait here would never
            /// end. Afterwards the node is collapsed with a fresh placeholder child so it can be
            /// expanded again, the progress bar is driven to 100 and removed, and the idle image
            /// returns.
            /// </summary>
            public void Cancel()
            {
                if ((this.result != null) && !this.result.IsCompleted)
                {
                    Interlocked.Increment(ref this.cancelState);
                    while ((this.result != null) && !this.result.IsCompleted)
                    {
                        Application.DoEvents();
                    }
                    this.Collapse();
                    this.Nodes.Clear();
                    this.Nodes.Add(new TreeNode());
                    this.ReportProgress(100);
                    this.ImageIndex = this.SelectedImageIndex = 0xa4;
                    Interlocked.Decrement(ref this.cancelState);
                }
            }

            /// <summary>
            /// Cancelling itself first means a restart waits for the previous worker. The services
            /// are copied here, on the UI thread, before the worker starts, and the cast requires
            /// the node to sit in an AnalyzerTreeView.
            /// </summary>
            public void Start()
            {
                this.Cancel();
                this.ImageIndex = this.SelectedImageIndex = 0xa7;
                this.Nodes.Clear();
                AnalyzerTreeView parent = (AnalyzerTreeView) this.TreeView;
                this.windowManager = parent.GetWindowManager();
                this.assemblyManager = parent.AssemblyManager;
                WaitCallback callBack = new WaitCallback(this.OnStart);
                // BeginInvoke on the delegate runs OnStart on a thread-pool thread; the async
                // result is kept so Cancel can see when the worker has finished.
                this.result = callBack.BeginInvoke(null, null, null);
            }

            private void OnStart(object state)
            {
                this.Analyze();
            }

            /// <summary>
            /// Invoke is synchronous, so the worker waits until its nodes are in the tree. A node
            /// that has left its tree discards its results.
            /// </summary>
            protected void ReportResults(TreeNode[] nodes)
            {
                TreeView parent = this.TreeView;
                if (parent != null)
                {
                    parent.Invoke(new SetNodesDelegate(this.OnSetNodes), new object[] { nodes });
                }
            }

            /// <summary>
            /// Skips values equal to the last one, so loops that report after every item only post
            /// when the count changes. BeginInvoke is asynchronous and the worker does not wait for
            /// the bar to update.
            /// </summary>
            protected void ReportProgress(int value)
            {
                if (value != this.currentProgress)
                {
                    this.currentProgress = value;
                    TreeView parent = this.TreeView;
                    if (parent != null)
                    {
                        parent.BeginInvoke(new ProgressDelegate(this.OnShowProgress), new object[] { value });
                    }
                }
            }

            protected bool IsCancelled()
            {
                return (this.cancelState == 1);
            }

            /// <summary>
            /// Runs on the UI thread. Creation and removal are decided from currentProgress, which
            /// may have moved on since this call was posted, while the bar shows the posted value.
            /// For example, a final ReportProgress(100) sets the bar to 100 and then removes and
            /// disposes it.
            /// </summary>
            private void OnShowProgress(int value)
            {
                if ((this.currentProgress >= 0) && (this.progressBar == null))
                {
                    this.progressBar = new ProgressBar();
                    this.windowManager.StatusBar.Controls.Add(this.progressBar);
                }
                this.progressBar.Value = value;
                if ((this.currentProgress >= 100) && (this.progressBar != null))
                {
                    this.windowManager.StatusBar.Controls.Remove(this.progressBar);
                    this.progressBar.Dispose();
                    this.progressBar = null;
                }
            }

            /// <summary>
            /// Runs on the UI thread through ReportResults. The children are replaced between
            /// BeginUpdate and EndUpdate so the tree redraws once. The node expands only when there
            /// are results; an empty result leaves it collapsed with no children. The idle image is
            /// restored even when the node has left its tree.
            /// </summary>
            private void OnSetNodes(TreeNode[] nodes)
            {
                TreeView treeView = this.TreeView;
                if (treeView != null)
                {
                    try
                    {
                        treeView.BeginUpdate();
                        this.Nodes.Clear();
                        this.Nodes.AddRange(nodes);
                    }
                    finally
                    {
                        treeView.EndUpdate();
                    }
                    if (nodes.Length > 0)
                    {
                        this.Expand();
                    }
                }
                this.ImageIndex = this.SelectedImageIndex = 0xa4;
            }

            /// <summary>
            /// Copied from the tree view in Start, so it is null before the first search.
            /// </summary>
            protected IAssemblyManager AssemblyManager
            {
                get
                {
                    return this.assemblyManager;
                }
            }

            private delegate void ProgressDelegate(int value);

            private delegate void SetNodesDelegate(TreeNode[] value);
        }

        /// <summary>
        /// Query listing what an item depends on, grouped by the assembly each dependency comes
        /// from.
        /// </summary>
        private class DependsOnTreeNode : BackgroundTreeNode
        {
            private object value;

            public DependsOnTreeNode(object value)
            {
                this.value = value;
                this.Text = "Depends On";
                this.Nodes.Add(new AnalyzerTreeNode());
            }

            /// <summary>
            /// Checks module, assembly, method, type and namespace in that order; a method or type
            /// is used only when it resolves. Any other value, or one that does not resolve, gives
            /// null and the search reports nothing.
            /// </summary>
            private DependencyEnumerator GetEnumerator()
            {
                IModule value = this.value as IModule;
                if (value != null)
                {
                    return new DependencyEnumerator(value);
                }
                IAssembly assembly = this.value as IAssembly;
                if (assembly != null)
                {
                    return new DependencyEnumerator(assembly);
                }
                IMethodReference reference = this.value as IMethodReference;
                if (reference != null)
                {
                    IMethodDeclaration declaration = reference.Resolve();
                    if (declaration != null)
                    {
                        return new DependencyEnumerator(declaration);
                    }
                }
                ITypeReference typeReference = this.value as ITypeReference;
                if (typeReference != null)
                {
                    ITypeDeclaration td = typeReference.Resolve();
                    if (td != null)
                    {
                        return new DependencyEnumerator(td);
                    }
                }
                INamespace namespaceDeclaration = this.value as INamespace;
                if (namespaceDeclaration != null)
                {
                    return new DependencyEnumerator(namespaceDeclaration);
                }
                return null;
            }

            /// <summary>
            /// When the value is a module or an assembly, that assembly limits the queries attached
            /// to each dependency found; for other values it stays null and those queries cover all
            /// assemblies. Results are grouped in a SortedList keyed by assembly reference, which
            /// with no comparer orders its keys through IComparable.
            /// </summary>
            protected override void Analyze()
            {
                this.ReportProgress(0);
                IAssembly assembly = null;
                IModule module = this.value as IModule;
                if (module != null)
                {
                    assembly = module.Assembly;
                }
                IAssembly assembly2 = this.value as IAssembly;
                if (assembly2 != null)
                {
                    assembly = assembly2;
                }
                IAssemblyManager assemblyManager = this.AssemblyManager;
                IAssemblyResolver resolver = assemblyManager.Resolver;
                try
                {
                    assemblyManager.Resolver = new AssemblyResolverWrapper(resolver);
                    DependencyEnumerator enumerator = this.GetEnumerator();
                    if (enumerator != null)
                    {
                        SortedList list = new SortedList();
                        // The loop ends early on cancellation, and progress is reported after
                        // every item.
                        while (enumerator.MoveNext() && !this.IsCancelled())
                        {
                            if (enumerator.IsCurrentDependency())
                            {
                                IAssemblyReference assembly3 = null;
                                AnalyzerTreeNode node = null;
                                // A dependency that is neither a type nor a member reference
                                // leaves the assembly null and is dropped.
                                ITypeReference typeReference = enumerator.Current as ITypeReference;
                                if (typeReference != null)
                                {
                                    assembly3 = NameFormatter.GetAssemblyReference(typeReference);
                                    node = AnalyzerTreeNodeFactory.CreateNode(typeReference);
                                    node.LoadChildren(assembly);
                                }
                                IMemberReference reference2 = enumerator.Current as IMemberReference;
                                if (reference2 != null)
                                {
                                    // Members are grouped under the assembly of their declaring
                                    // type.
                                    assembly3 = NameFormatter.GetAssemblyReference(reference2.DeclaringType as ITypeReference);
                                    node = AnalyzerTreeNodeFactory.CreateNode(reference2);
                                    node.LoadChildren(assembly);
                                }
                                // Builds one list per assembly. For example, two methods from
                                // assembly A and one type from assembly B give two keys: A with
                                // both method nodes and B with the type node.
                                if (assembly3 != null)
                                {
                                    ArrayList list2 = null;
                                    if (list.Contains(assembly3))
                                    {
                                        list2 = (ArrayList) list[assembly3];
                                    }
                                    else
                                    {
                                        list2 = new ArrayList(0);
                                        list.Add(assembly3, list2);
                                    }
                                    list2.Add(node);
                                }
                            }
                            this.ReportProgress(enumerator.GetCount());
                            Application.DoEvents();
                        }
                        // A cancelled search reports nothing; Cancel has already reset the node.
                        if (!this.IsCancelled())
                        {
                            TreeNode[] nodes = new TreeNode[list.Count];
                            int index = 0;
                            foreach (DictionaryEntry entry in list)
                            {
                                IAssemblyReference key = (IAssemblyReference) entry.Key;
                                // Group headers come from the factory as assembly nodes, but
                                // LoadChildren is not called, so they carry no query children of
                                // their own.
                                AnalyzerTreeNode node2 = AnalyzerTreeNodeFactory.CreateNode(key);
                                nodes[index++] = node2;
                                ArrayList list3 = (ArrayList) entry.Value;
                                // Sorting uses AnalyzerTreeNode.CompareTo, which orders nodes
                                // within each group by display text.
                                list3.Sort();
                                foreach (AnalyzerTreeNode node3 in list3)
                                {
                                    node2.Nodes.Add(node3);
                                }
                            }
                            this.ReportResults(nodes);
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Any failure replaces all results with a single error child.
                    TreeNode[] nodeArray2 = new TreeNode[] { new ExceptionTreeNode(exception) };
                    this.ReportResults(nodeArray2);
                }
                finally
                {
                    // The saved resolver is restored whether the search finished, was cancelled or
                    // failed.
                    assemblyManager.Resolver = resolver;
                }
                // The final 100 removes the progress bar in every case.
                this.ReportProgress(100);
                Application.DoEvents();
            }
        }

        /// <summary>
        /// Query listing where a type or member is referenced. A non-null assembly argument must be
        /// an IAssembly (the cast requires it), limits the search to that assembly and appears in
        /// the label.
        /// </summary>
        private class UsedByTreeNode : BackgroundTreeNode
        {
            private object value;
            private IAssembly assembly;

            public UsedByTreeNode(object value, object assembly)
            {
                this.value = value;
                this.assembly = (IAssembly) assembly;
                this.Text = (this.assembly == null) ? "Used By" : ("Used In '" + this.assembly.Name + "' By");
                this.Nodes.Add(new AnalyzerTreeNode());
            }

            /// <summary>
            /// Searches the one given assembly or a copy of every loaded assembly. Each failure
            /// while handling a match becomes an error node in the list; once any has failed the
            /// list is left unsorted, in discovery order.
            /// </summary>
            protected override void Analyze()
            {
                this.ReportProgress(0);
                IAssemblyManager assemblyManager = this.AssemblyManager;
                IAssembly[] assemblies = null;
                if (this.assembly != null)
                {
                    assemblies = new IAssembly[] { this.assembly };
                }
                else
                {
                    assemblies = new IAssembly[assemblyManager.Assemblies.Count];
                    assemblyManager.Assemblies.CopyTo(assemblies, 0);
                }
                ArrayList list = new ArrayList();
                bool flag = true;
                IAssemblyResolver resolver = assemblyManager.Resolver;
                try
                {
                    assemblyManager.Resolver = new AssemblyResolverWrapper(resolver);
                    ReferenceEnumerator enumerator = new ReferenceEnumerator(this.value, assemblies);
                    while (enumerator.MoveNext() && !this.IsCancelled())
                    {
                        try
                        {
                            // Matches are skipped when they are members declared by the analyzed
                            // type itself. For example, analyzing type T keeps U.Bar, which uses
                            // T, but drops T.Foo.
                            if (enumerator.IsMatch() && (!this.IsDeclaration(this.value, enumerator.Current)))
                            {
                                AnalyzerTreeNode node = AnalyzerTreeNodeFactory.CreateNode(enumerator.Current);
                                // The same assembly limit is passed on, so follow-up queries stay
                                // in this search's scope.
                                node.LoadChildren(this.assembly);
                                list.Add(node);
                            }
                        }
                        catch (Exception exception)
                        {
                            list.Add(new ExceptionTreeNode(exception));
                            flag = false;
                        }
                        this.ReportProgress(enumerator.GetCount());
                        Application.DoEvents();
                    }
                }
                finally
                {
                    assemblyManager.Resolver = resolver;
                }
                if (!this.IsCancelled())
                {
                    if (flag)
                    {
                        list.Sort();
                    }
                    TreeNode[] nodes = new TreeNode[list.Count];
                    list.CopyTo(nodes);
                    this.ReportResults(nodes);
                }
                this.ReportProgress(100);
                Application.DoEvents();
            }

            /// <summary>
            /// True only when value is a type reference and reference is a member whose
            /// DeclaringType equals it; for methods and fields being analyzed it is always false.
            /// </summary>
            private bool IsDeclaration(object value, object reference)
            {
                ITypeReference a = value as ITypeReference;
                IMemberReference reference2 = reference as IMemberReference;
                return ((a != null) && (reference2 != null)) && a.Equals(reference2.DeclaringType);
            }
        }

        /// <summary>
        /// Query listing members whose signatures use a type: field types, method return and
        /// parameter types, property types and index parameters, and event types. The results are
        /// shown as fields, then methods, then properties, then events, each group sorted.
        /// </summary>
        private class ExposedByTreeNode : BackgroundTreeNode
        {
            private ITypeReference type;
            private IAssembly assembly;

            public ExposedByTreeNode(ITypeReference type, object assembly)
            {
                this.type = type;
                this.assembly = (IAssembly) assembly;
                this.Text = (this.assembly == null) ? "Exposed By" : ("Exposed In '" + this.assembly.Name + "' By");
                this.Nodes.Add(new AnalyzerTreeNode());
            }

            protected override void Analyze()
            {
                this.ReportProgress(0);
                ArrayList list = new ArrayList();
                ArrayList list2 = new ArrayList();
                ArrayList list3 = new ArrayList();
                ArrayList list4 = new ArrayList();
                IAssemblyManager assemblyManager = this.AssemblyManager;
                IAssembly[] assemblies = null;
                if (this.assembly != null)
                {
                    assemblies = new IAssembly[] { this.assembly };
                }
                else
                {
                    assemblies = new IAssembly[assemblyManager.Assemblies.Count];
                    assemblyManager.Assemblies.CopyTo(assemblies, 0);
                }
                int x = 0;
                // Every member declaration in the chosen assemblies is visited; the two flags are
                // passed as they stand.
                TypeMemberEnumerator enumerator = new TypeMemberEnumerator(assemblies, false, true);
                while (enumerator.MoveNext() && !this.IsCancelled())
                {
                    IMemberDeclaration declaration = enumerator.Current as IMemberDeclaration;
                    if (declaration != null)
                    {
                        // A member is skipped only when its declaring type is nested and is the
                        // analyzed type itself. Members of a top-level type are kept even when it
                        // is the analyzed type.
                        if (!NameFormatter.IsNested(declaration.DeclaringType as ITypeReference) || !this.type.Equals(declaration.DeclaringType))
                        {
                            IFieldDeclaration declaration2 = declaration as IFieldDeclaration;
                            if ((declaration2 != null) && this.type.Equals(this.GetType(declaration2.FieldType)))
                            {
                                list.Add(declaration2);
                            }
                            IMethodDeclaration declaration3 = declaration as IMethodDeclaration;
                            if (declaration3 != null)
                            {
                                // A method is added once, for its return type or else for the
                                // first parameter that matches.
                                if (this.type.Equals(this.GetType(declaration3.ReturnType.Type)))
                                {
                                    list2.Add(declaration3);
                                }
                                else
                                {
                                    foreach (IParameterDeclaration declaration4 in declaration3.Parameters)
                                    {
                                        if (this.type.Equals(this.GetType(declaration4.ParameterType)))
                                        {
                                            list2.Add(declaration3);
                                            break;
                                        }
                                    }
                                }
                            }
                            IPropertyDeclaration declaration5 = declaration as IPropertyDeclaration;
                            if (declaration5 != null)
                            {
                                if (this.type.Equals(this.GetType(declaration5.PropertyType)))
                                {
                                    list3.Add(declaration5);
                                    // Accessors already collected as methods are removed so the
                                    // property appears in their place. ArrayList.Remove drops the
                                    // first equal entry and does nothing when the accessor was
                                    // never added.
                                    this.Remove(list2, declaration5.GetMethod);
                                    this.Remove(list2, declaration5.SetMethod);
                                }
                                else
                                {
                                    foreach (IParameterDeclaration declaration7 in declaration5.Parameters)
                                    {
                                        if (this.type.Equals(this.GetType(declaration7.ParameterType)))
                                        {
                                            list3.Add(declaration5);
                                            this.Remove(list2, declaration5.GetMethod);
                                            this.Remove(list2, declaration5.SetMethod);
                                            break;
                                        }
                                    }
                                }
                            }
                            IEventDeclaration declaration6 = declaration as IEventDeclaration;
                            if ((declaration6 != null) && this.type.Equals(this.GetType(declaration6.EventType)))
                            {
                                list4.Add(declaration6);
                                this.Remove(list2, declaration6.AddMethod);
                                this.Remove(list2, declaration6.RemoveMethod);
                                this.Remove(list2, declaration6.InvokeMethod);
                            }
                        }
                    }
                    // Progress and message pumping run once per 100 members visited, not after
                    // each member.
                    x++;
                    if (x == 100)
                    {
                        this.ReportProgress(enumerator.GetCount());
                        Application.DoEvents();
                        x = 0;
                    }
                }
                // These lists hold declarations, not nodes, so sorting uses the declarations' own
                // comparison rather than node text.
                if (!this.IsCancelled())
                {
                    list.Sort();
                    list2.Sort();
                    list3.Sort();
                    list4.Sort();
                }
                if (!this.IsCancelled())
                {
                    ArrayList list5 = new ArrayList();
                    list5.AddRange(this.GetNodes(list));
                    list5.AddRange(this.GetNodes(list2));
                    list5.AddRange(this.GetNodes(list3));
                    list5.AddRange(this.GetNodes(list4));
                    TreeNode[] nodes = new TreeNode[list5.Count];
                    list5.CopyTo(nodes);
                    this.ReportResults(nodes);
                }
                this.ReportProgress(100);
                Application.DoEvents();
            }

            /// <summary>
            /// When the reference carries a GenericType, that is compared with the analyzed type
            /// instead, so uses through generic instances also count.
            /// </summary>
            private IType GetType(IType type)
            {
                ITypeReference reference = type as ITypeReference;
                if ((reference != null) && (reference.GenericType != null))
                {
                    type = reference.GenericType;
                }
                return type;
            }

            /// <summary>
            /// The lists hold declarations, so the accessor reference is resolved before removal;
            /// an unresolved accessor is left where it is.
            /// </summary>
            private void Remove(ArrayList methods, IMethodReference method)
            {
                if (method != null)
                {
                    IMethodDeclaration item = method.Resolve();
                    if (item != null)
                    {
                        methods.Remove(item);
                    }
                }
            }

            /// <summary>
            /// Makes nodes without LoadChildren, so these results carry no query children. A
            /// NullReferenceException becomes an error node in place of that entry; other
            /// exceptions leave Analyze.
            /// </summary>
            private ICollection GetNodes(IEnumerable methods)
            {
                ArrayList list = new ArrayList();
                foreach (IMemberDeclaration declaration in methods)
                {
                    try
                    {
                        list.Add(AnalyzerTreeNodeFactory.CreateNode(declaration));
                    }
                    catch (NullReferenceException exception)
                    {
                        list.Add(new ExceptionTreeNode(exception));
                    }
                }
                return list;
            }
        }

        /// <summary>
        /// Query listing methods whose bodies create the analyzed type, found by scanning each
        /// instruction for the two codes below.
        /// </summary>
        private class InstantiatedByTreeNode : BackgroundTreeNode
        {
            /// <summary>
            /// Both are compared with IInstruction.Code.
            /// </summary>
            private const int NewobjCode = 0x73;
            private const int InitobjCode = 0xFE15;

            private ITypeReference type;
            private IAssembly assembly;

            public InstantiatedByTreeNode(ITypeReference type, object assembly)
            {
                this.type = type;
                this.assembly = (IAssembly) assembly;
                this.Text = (this.assembly == null) ? "Instantiated By" : ("Instantiated In '" + this.assembly.Name + "' By");
                this.Nodes.Add(new AnalyzerTreeNode());
            }

            protected override void Analyze()
            {
                this.ReportProgress(0);
                ArrayList list = new ArrayList();
                bool flag = true;
                IAssemblyManager assemblyManager = this.AssemblyManager;
                IAssembly[] assemblies = null;
                if (this.assembly != null)
                {
                    assemblies = new IAssembly[] { this.assembly };
                }
                else
                {
                    assemblies = new IAssembly[assemblyManager.Assemblies.Count];
                    assemblyManager.Assemblies.CopyTo(assemblies, 0);
                }
                int x = 0;
                TypeMemberEnumerator enumerator = new TypeMemberEnumerator(assemblies, false, true);
                while (enumerator.MoveNext() && !this.IsCancelled())
                {
                    IMethodDeclaration current = enumerator.Current as IMethodDeclaration;
                    if (current != null)
                    {
                        IInstructionCollection instructions;
                        IMethodBody body = current.Body as IMethodBody;
                        if (body != null)
                        {
                            instructions = body.Instructions;
                            // Only methods with a body are scanned; methods without an IMethodBody
                            // are passed over.
                            for (int i = 0; i < instructions.Count; i++)
                            {
                                IType type = null;
                                IInstruction instruction = instructions[i];
                                // Counts only calls to members named ".ctor". Their declaring type
                                // is the created type, reduced to its GenericType when it has one.
                                if (instruction.Code == NewobjCode)
                                {
                                    IMethodReference reference = instruction.Value as IMethodReference;
                                    if ((reference != null) && (reference.Name == ".ctor"))
                                    {
                                        type = reference.DeclaringType;
                                        ITypeReference reference2 = type as ITypeReference;
                                        if ((reference2 != null) && (reference2.GenericType != null))
                                        {
                                            type = reference2.GenericType;
                                        }
                                    }
                                }
                                // For this code the operand itself is the type, reduced the same
                                // way.
                                if (instruction.Code == InitobjCode)
                                {
                                    type = instruction.Value as IType;
                                    ITypeReference reference3 = type as ITypeReference;
                                    if ((reference3 != null) && (reference3.GenericType != null))
                                    {
                                        type = reference3.GenericType;
                                    }
                                }
                                // The first match adds the method once and stops scanning its
                                // body, so a method that creates the type several times appears
                                // once.
                                if ((type != null) && type.Equals(this.type))
                                {
                                    try
                                    {
                                        list.Add(AnalyzerTreeNodeFactory.CreateNode(current));
                                    }
                                    catch (NullReferenceException exception)
                                    {
                                        flag = false;
                                        list.Add(new ExceptionTreeNode(exception));
                                    }
                                    break;
                                }
                            }
                        }
                    }
                    // As in ExposedByTreeNode, progress is posted once per 100 members visited.
                    x++;
                    if (x == 100)
                    {
                        this.ReportProgress(enumerator.GetCount());
                        Application.DoEvents();
                        x = 0;
                    }
                }
                if (!this.IsCancelled())
                {
                    if (flag)
                    {
                        list.Sort();
                    }
                    TreeNode[] nodes = new TreeNode[list.Count];
                    list.CopyTo(nodes);
                    this.ReportResults(nodes);
                }
                this.ReportProgress(100);
                Application.DoEvents();
            }
        }

        /// <summary>
        /// Query listing methods that store into a field, or take its address and pass it straight
        /// on as the last argument of a call.
        /// </summary>
        private class AssignedByTreeNode : BackgroundTreeNode
        {
            /// <summary>
            /// All four are compared with IInstruction.Code.
            /// </summary>
            private const int CallCode = 0x28;
            private const int LdfldaCode = 0x7C;
            private const int StfldCode = 0x7D;
            private const int StsfldCode = 0x80;

            private IFieldReference field;
            private IAssembly assembly;

            public AssignedByTreeNode(IFieldReference field, object assembly)
            {
                this.field = field;
                this.assembly = (IAssembly) assembly;
                this.Text = (this.assembly == null) ? "Assigned By" : ("Assigned In '" + this.assembly.Name + "' By");
                this.Nodes.Add(new AnalyzerTreeNode());
            }

            protected override void Analyze()
            {
                this.ReportProgress(0);
                ArrayList list = new ArrayList();
                bool flag = true;
                IAssemblyManager assemblyManager = this.AssemblyManager;
                IAssembly[] assemblies = null;
                if (this.assembly != null)
                {
                    assemblies = new IAssembly[] { this.assembly };
                }
                else
                {
                    assemblies = new IAssembly[assemblyManager.Assemblies.Count];
                    assemblyManager.Assemblies.CopyTo(assemblies, 0);
                }
                int x = 0;
                TypeMemberEnumerator enumerator = new TypeMemberEnumerator(assemblies, false, true);
                while (enumerator.MoveNext() && !this.IsCancelled())
                {
                    IMethodDeclaration current = enumerator.Current as IMethodDeclaration;
                    if (current != null)
                    {
                        IInstructionCollection instructions;
                        IMethodBody body = current.Body as IMethodBody;
                        if (body != null)
                        {
                            instructions = body.Instructions;
                            for (int i = 0; i < instructions.Count; i++)
                            {
                                IFieldReference reference = null;
                                bool flag2 = false;
                                IInstruction instruction = instructions[i];
                                switch (instruction.Code)
                                {
                                    // Counts only when the next instruction is a call whose last
                                    // parameter has a reference type. For example, an address load
                                    // of the field at index i followed at i+1 by a call whose
                                    // final parameter is an IReferenceType marks the method. The
                                    // i+1 check keeps the lookahead inside the body.
                                    case LdfldaCode:
                                        reference = GetFieldReference(instruction.Value);
                                        if (((reference != null) && reference.Equals(this.field)) && ((i + 1) < instructions.Count))
                                        {
                                            IInstruction instruction2 = instructions[i + 1];
                                            if (instruction2.Code == CallCode)
                                            {
                                                IMethodReference reference2 = instruction2.Value as IMethodReference;
                                                if ((reference2 != null) && (reference2.Parameters.Count > 0))
                                                {
                                                    IParameterDeclaration declaration2 = reference2.Parameters[reference2.Parameters.Count - 1];
                                                    if (declaration2.ParameterType is IReferenceType)
                                                    {
                                                        flag2 = true;
                                                    }
                                                }
                                            }
                                        }
                                        break;

                                    case StfldCode:
                                    // Both stores are handled alike: a direct write to the
                                    // analyzed field marks the method.
                                    case StsfldCode:
                                        reference = GetFieldReference(instruction.Value);
                                        if ((reference != null) && reference.Equals(this.field))
                                        {
                                            flag2 = true;
                                        }
                                        break;
                                }
                                // As with instantiations, the first hit adds the method once and
                                // ends the scan of its body.
                                if (flag2)
                                {
                                    try
                                    {
                                        list.Add(AnalyzerTreeNodeFactory.CreateNode(current));
                                    }
                                    catch (NullReferenceException exception)
                                    {
                                        flag = false;
                                        list.Add(new ExceptionTreeNode(exception));
                                    }
                                    break;
                                }
                            }
                        }
                    }
                    x++;
                    if (x == 100)
                    {
                        this.ReportProgress(enumerator.GetCount());
                        Application.DoEvents();
                        x = 0;
                    }
                }
                if (!this.IsCancelled())
                {
                    if (flag)
                    {
                        list.Sort();
                    }
                    TreeNode[] nodes = new TreeNode[list.Count];
                    list.CopyTo(nodes);
                    this.ReportResults(nodes);
                }
                this.ReportProgress(100);
                Application.DoEvents();
            }

            /// <summary>
            /// Fields of generic instances are compared through their GenericField, so writes
            /// through any instance count as writes to the analyzed field.
            /// </summary>
            private static IFieldReference GetFieldReference(object value)
            {
                IFieldReference reference = value as IFieldReference;
                if ((reference != null) && (reference.GenericField != null))
                {
                    reference = reference.GenericField;
                }
                return reference;
            }
        }

        /// <summary>
        /// Query grouping the fields and methods of a module or an assembly by the library named in
        /// their DllImportAttribute.
        /// </summary>
        private class PInvokeImportsTreeNode : BackgroundTreeNode
        {
            private object value;

            public PInvokeImportsTreeNode(object value)
            {
                this.value = value;
                this.Text = "P/Invoke Imports";
                this.Nodes.Add(new AnalyzerTreeNode());
            }

            /// <summary>
            /// Only module and assembly values get an enumerator. For any other value the list
            /// stays empty, yet it is still reported, so the node ends collapsed with no children.
            /// </summary>
            protected override void Analyze()
            {
                this.ReportProgress(0);
                IAssembly assembly = null;
                TypeMemberEnumerator enumerator = null;
                IModule value = this.value as IModule;
                if (value != null)
                {
                    enumerator = new TypeMemberEnumerator(new IModule[] { value });
                    assembly = value.Assembly;
                }
                IAssembly assembly2 = this.value as IAssembly;
                if (assembly2 != null)
                {
                    enumerator = new TypeMemberEnumerator(new IAssembly[] { assembly2 });
                    assembly = assembly2;
                }
                IAssemblyManager assemblyManager = this.AssemblyManager;
                IAssemblyResolver resolver = assemblyManager.Resolver;
                try
                {
                    assemblyManager.Resolver = new AssemblyResolverWrapper(resolver);
                    SortedList list = new SortedList();
                    if (enumerator != null)
                    {
                        while (enumerator.MoveNext() && !this.IsCancelled())
                        {
                            string key = null;
                            AnalyzerTreeNode node = null;
                            IFieldDeclaration current = enumerator.Current as IFieldDeclaration;
                            if (current != null)
                            {
                                // Every field and method gets a node with its query children, but
                                // only those that carry the attribute (non-null key) are kept.
                                key = this.GetPInvokeAttribute(current);
                                node = AnalyzerTreeNodeFactory.CreateNode(current);
                                node.LoadChildren(assembly);
                            }
                            IMethodDeclaration declaration2 = enumerator.Current as IMethodDeclaration;
                            if (declaration2 != null)
                            {
                                key = this.GetPInvokeAttribute(declaration2);
                                node = AnalyzerTreeNodeFactory.CreateNode(declaration2);
                                node.LoadChildren(assembly);
                            }
                            if (key != null)
                            {
                                ArrayList list2 = null;
                                if (list.Contains(key))
                                {
                                    list2 = (ArrayList) list[key];
                                }
                                else
                                {
                                    list2 = new ArrayList(0);
                                    list.Add(key, list2);
                                }
                                list2.Add(node);
                            }
                            this.ReportProgress(enumerator.GetCount());
                            Application.DoEvents();
                        }
                    }
                    if (!this.IsCancelled())
                    {
                        TreeNode[] nodes = new TreeNode[list.Count];
                        int index = 0;
                        foreach (DictionaryEntry entry in list)
                        {
                            string str2 = (string) entry.Key;
                            // Each library name becomes a name-only module node with null Value,
                            // and its matching members are sorted by display text beneath it.
                            ModuleTreeNode node2 = new ModuleTreeNode(str2);
                            nodes[index++] = node2;
                            ArrayList list3 = (ArrayList) entry.Value;
                            list3.Sort();
                            foreach (AnalyzerTreeNode node3 in list3)
                            {
                                node2.Nodes.Add(node3);
                            }
                        }
                        this.ReportResults(nodes);
                    }
                }
                finally
                {
                    assemblyManager.Resolver = resolver;
                }
                this.ReportProgress(100);
                Application.DoEvents();
            }

            /// <summary>
            /// Returns the attribute's first argument as the library name, read as a literal
            /// string; null when the attribute is absent or has no arguments.
            /// </summary>
            private string GetPInvokeAttribute(ICustomAttributeProvider provider)
            {
                ICustomAttribute attribute = this.FindAttribute(provider, "System.Runtime.InteropServices", "DllImportAttribute");
                if ((attribute != null) && (attribute.Arguments.Count > 0))
                {
                    ILiteralExpression expression = (ILiteralExpression) attribute.Arguments[0];
                    return (string) expression.Value;
                }
                return null;
            }

            /// <summary>
            /// Returns the first attribute whose constructor's declaring type matches; className is
            /// passed on as the namespace to compare.
            /// </summary>
            private ICustomAttribute FindAttribute(ICustomAttributeProvider provider, string className, string attributeName)
            {
                foreach (ICustomAttribute attribute in provider.Attributes)
                {
                    if (AnalyzerTreeNodeFactory.IsNamedType(attribute.Constructor.DeclaringType, className, attributeName))
                    {
                        return attribute;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Static helpers only; the private constructor keeps it from being instantiated.
        /// </summary>
        private sealed class AnalyzerTreeNodeFactory
        {
            private AnalyzerTreeNodeFactory()
            {
            }

            /// <summary>
            /// Interfaces are tested in a fixed order: type, method, field, property, event,
            /// assembly, module, namespace. An object that implements several gets the node for the
            /// first. Anything else throws NotSupportedException, which Add's
            /// NullReferenceException handler does not catch.
            /// </summary>
            public static AnalyzerTreeNode CreateNode(object value)
            {
                ITypeReference reference = value as ITypeReference;
                if (reference != null)
                {
                    return new TypeTreeNode(reference);
                }
                IMethodReference method = value as IMethodReference;
                if (method != null)
                {
                    return new MethodTreeNode(method);
                }
                IFieldReference field = value as IFieldReference;
                if (field != null)
                {
                    return new FieldTreeNode(field);
                }
                IPropertyReference property = value as IPropertyReference;
                if (property != null)
                {
                    return new PropertyTreeNode(property);
                }
                IEventReference eventReference = value as IEventReference;
                if (eventReference != null)
                {
                    return new EventTreeNode(eventReference);
                }
                IAssemblyReference assemblyReference = value as IAssemblyReference;
                if (assemblyReference != null)
                {
                    return new AssemblyTreeNode(assemblyReference);
                }
                IModuleReference moduleReference = value as IModuleReference;
                if (moduleReference != null)
                {
                    return new ModuleTreeNode(moduleReference);
                }
                INamespace namespaceDeclaration = value as INamespace;
                if (namespaceDeclaration != null)
                {
                    return new NamespaceTreeNode(namespaceDeclaration);
                }
                throw new NotSupportedException();
            }

            /// <summary>
            /// A type reference matches on exact name and namespace. Required and optional
            /// modifiers are unwrapped recursively, so a modifier around the named type also
            /// matches. Any other kind of type returns false.
            /// </summary>
            public static bool IsNamedType(IType type, string namespaceName, string name)
            {
                ITypeReference reference = type as ITypeReference;
                if (reference != null)
                {
                    return (reference.Name == name) && (reference.Namespace == namespaceName);
                }
                IRequiredModifier requiredModifier = type as IRequiredModifier;
                if (requiredModifier != null)
                {
                    return IsNamedType(requiredModifier.ElementType, namespaceName, name);
                }
                IOptionalModifier optionalModifier = type as IOptionalModifier;
                return (optionalModifier != null) && IsNamedType(optionalModifier.ElementType, namespaceName, name);
            }
        }
    }
}
