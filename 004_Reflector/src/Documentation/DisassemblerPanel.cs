using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using Reflector;
using Reflector.Application;
using Reflector.Application.Browser;
using Reflector.Application.UserInterface;
using Reflector.Application.UserInterface.CustomControls;
using Reflector.Browser;
using Reflector.CodeModel;
using Reflector.NS013;
using Reflector.Common;
using Reflector.Images;
using Reflector.History;
using Reflector.EventSupport;
using Reflector.Review.Data;
using Splitter = System.Windows.Forms.Splitter;
using Cursor = System.Windows.Forms.Cursor;
using Cursors = System.Windows.Forms.Cursors;
using FontStyle = System.Drawing.FontStyle;

namespace Reflector.Documentation
{
    /// <summary>
    /// Serves as a command target through Execute and QueryStatus, which recognise the same three
    /// command names, and as a closeable through the Closed event, raised when the tab host reports
    /// that it has closed.
    /// </summary>
    internal class DisassemblerPanel : System.Windows.Forms.Control, Reflector.Application.ICommandTarget, ICloseable
    {
        /// <summary>
        /// Parameterless callback type, so a pending exception can be posted with BeginInvoke and
        /// thrown later on the UI thread.
        /// </summary>
        private delegate void RethrowCallback();

        /// <summary>
        /// Captures an exception so that a parameterless delegate can throw it after the current
        /// call stack has unwound.
        /// </summary>
        private sealed class ExceptionRethrower
        {
            private readonly Exception exception;

            public ExceptionRethrower(Exception exception)
            {
                this.exception = exception;
            }

            public void Rethrow()
            {
                // The wrapper built in ReportTranslationFailure has never been thrown before, so
                // its stack trace starts here; the original failure travels as its InnerException.
                throw exception;
            }
        }

        /// <summary>
        /// Records which content controls are currently added. None is the starting value, so the
        /// first refresh with tabs always builds controls.
        /// </summary>
        private enum ViewMode : int
        {
            None = 0,
            Resource = 1,
            Source = 2,
            SourceAndDocumentation = 3
        }

        private IActiveItemNotifier activeItemNotifier;
        private IAssemblyManager2 assemblyManager;
        private ICommandBarManager commandBarManager;
        private ILanguageManager languageManager;
        private ILanguage activeLanguage;
        private ITranslatorManager translatorManager;
        private IConfigurationManager configurationManager;
        private IHistoryAware<Reflector.Application.UserInterface.CustomControls.ITabModel> history;
        private ITabPersistenceManager tabPersistenceManager;
        private IVisibilityConfiguration visibilityConfiguration;
        /// <summary>
        /// Compared with the newly chosen mode in RefreshView; the content controls are rebuilt
        /// only when the two differ or the message panel is showing.
        /// </summary>
        private ViewMode viewMode;
        /// <summary>
        /// Created once by GetSourceView and reused by every refresh. The same object is added to
        /// Controls as the source view and receives all writer output.
        /// </summary>
        private IFontFormatter formatter;
        private DocumentationControl documentationControl;
        private ResourceViewer resourceViewer;
        private Splitter splitter;
        private ElementHost tabHost;
        private TabHostPanel tabHostPanel;
        private TabHostViewModel tabHostViewModel;
        private MessagePanel messagePanel;
        private IntPtr handle;
        /// <summary>
        /// When true, GetSourceView creates a PlainTextView, and the documentation pane never
        /// appears because RefreshView then always picks ViewMode.Source.
        /// </summary>
        private bool plainText;
        /// <summary>
        /// While true, OpenItem ignores active-item changes. This stops the panel from opening a
        /// tab for an item it pushed to the browser itself.
        /// </summary>
        private bool navigating;

        public event EventHandler Closed;

        /// <summary>
        /// The constructor subscribes to the browser, assembly manager, language manager and
        /// disassembler configuration events. It adds only the tab host; content controls appear on
        /// the first RefreshView, which OnParentChanged triggers.
        /// </summary>
        public DisassemblerPanel(
			IAssemblyBrowser assemblyBrowser, 
			IAssemblyManager2 assemblyManager, 
			ILanguageManager languageManager, 
			ITranslatorManager translatorManager, 
			ICommandBarManager commandBarManager, 
			IConfigurationManager configurationManager, 
			IHistoryAware<global::Reflector.Application.UserInterface.CustomControls.ITabModel> history, 
			ITabPersistenceManager tabPersistenceManager, 
			bool plainText)
        {
            // The browser must implement IActiveItemNotifier; the cast throws InvalidCastException
            // otherwise.
            this.activeItemNotifier = (IActiveItemNotifier) assemblyBrowser;
            this.activeItemNotifier.ActiveItemChanged += this.OnActiveItemChanged;
            this.assemblyManager = assemblyManager;
            this.assemblyManager.AssemblyUnloading += this.OnAssemblyUnloading;
            this.languageManager = languageManager;
            this.languageManager.ActiveLanguageChanged += this.OnActiveLanguageChanged;
            this.translatorManager = translatorManager;
            this.commandBarManager = commandBarManager;
            this.configurationManager = configurationManager;
            // Only changes to the "Optimization" property lead to a refresh (see
            // OnDisassemblerConfigurationChanged).
            this.configurationManager["Disassembler"].PropertyChanged += this.OnDisassemblerConfigurationChanged;
            this.history = history;
            this.tabPersistenceManager = tabPersistenceManager;
            this.plainText = plainText;
            this.Dock = DockStyle.Fill;
            this.TabStop = false;
            this.messagePanel = new MessagePanel();
            this.messagePanel.MessageText = "Choose an item in the assembly browser to view decompiled source code or resources.";
            this.messagePanel.Anchor = AnchorStyles.None;
            this.messagePanel.Dock = DockStyle.Fill;
            this.tabHostPanel = new TabHostPanel();
            this.tabHostPanel.TabHostClosed += this.OnTabHostClosed;
            // The tab strip has a fixed height of 34 pixels and is docked to the top edge.
            this.tabHost = new ElementHost
            {
                Child = this.tabHostPanel,
                Dock = DockStyle.Top,
                Height = 34
            };
            // The tab host is the one child that RemoveContentControls always keeps.
            this.Controls.Add(this.tabHost);
        }

        /// <summary>
        /// Command names that are not recognised are silently ignored.
        /// </summary>
        public void Execute(string command)
        {
            switch (command)
            {
                case "Disassembler.CloseCurrentTab":
                    this.tabHostPanel.ExecuteCloseDocumentCommand();
                    break;

                case "Disassembler.NextTab":
                    this.MoveToNextTab();
                    break;

                case "Disassembler.PreviousTab":
                    this.MoveToPreviousTab();
                    break;
            }
        }

        private void OnActiveItemChanged(object sender, AssemblyTreeViewActiveItemChangedEventArgs e)
        {
            this.OpenItem(e.ActiveItem, e.IsNewTabRequest);
        }

        private void OnActiveLanguageChanged(object sender, EventArgs e)
        {
            // Clearing the override makes the ActiveLanguage getter fall back to the language
            // manager's current language. The view is then rewritten with types and methods
            // collapsed.
            this.ActiveLanguage = null;
            this.RefreshView(false, false, false);
        }

        protected virtual void RaiseClosed()
        {
            EventHelper.Raise(this, this.Closed);
        }

        /// <summary>
        /// The predicate is true only for a non-null tab whose resolved assembly differs from the
        /// one being unloaded. A tab whose tag is not a CodeIdentifier resolves to null, so it
        /// passes unless e.Assembly is null.
        /// </summary>
        private void OnAssemblyUnloading(object sender, AssemblyEventArgs e)
        {
            if (this.tabHostViewModel != null)
            {
                this.tabHostViewModel.Validate(delegate (Reflector.Application.UserInterface.CustomControls.ITabModel tab)
                {
                    return tab != null && (this.GetTabAssembly(tab) != e.Assembly);
                });
            }
        }

        /// <summary>
        /// Returns null for tabs without a CodeIdentifier tag; otherwise it asks the identifier to
        /// find its assembly through the assembly manager.
        /// </summary>
        private IAssembly GetTabAssembly(Reflector.Application.UserInterface.CustomControls.ITabModel tab)
        {
            CodeIdentifier tag = tab.Tag as CodeIdentifier;
            if (tag != null)
            {
                return tag.ResolveAssembly(this.assemblyManager, null);
            }
            return null;
        }

        private void OnDisassemblerConfigurationChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Optimization")
            {
                this.RefreshView(true, false, false);
            }
        }

        /// <summary>
        /// The stored value is copied into the writer configuration on every source refresh and
        /// stays null until this is called.
        /// </summary>
        public void SetVisibilityConfiguration(IVisibilityConfiguration visibility)
        {
            this.visibilityConfiguration = visibility;
        }

        /// <summary>
        /// On the first call this creates the view model, wires tooltips, selection and history,
        /// and then posts itself to run again. The assignment to the panel happens only once the
        /// WPF template has been applied. If that is still not the case when the posted call runs,
        /// it waits for a later call from OpenItem, RestoreTabs or SaveTabs.
        /// </summary>
        private void EnsureViewModel()
        {
            if (this.tabHostViewModel == null)
            {
                this.tabHostViewModel = new TabHostViewModel();
                this.tabHostViewModel.ToolTipProvider = new TabToolTipProvider(this.assemblyManager);
                this.tabHostViewModel.SelectedItemChanged += this.OnSelectedTabChanged;
                this.history.SetHistory(this.tabHostViewModel);
                // Reading Handle forces creation of the window handle, which BeginInvoke on the
                // next line requires.
                this.handle = this.Handle;
                this.BeginInvoke(new ThreadStart(this.EnsureViewModel));
            }
            if (this.tabHostPanel.IsTemplateApplied && (this.tabHostPanel.ViewModel != this.tabHostViewModel))
            {
                this.tabHostPanel.ViewModel = this.tabHostViewModel;
            }
        }

        /// <summary>
        /// Returns null when the tab is null, when its tag is not a CodeIdentifier, or when the
        /// identifier no longer resolves, for example after its assembly was unloaded.
        /// </summary>
        protected object ResolveTabItem(Reflector.Application.UserInterface.CustomControls.ITabModel tab)
        {
            if (tab != null)
            {
                CodeIdentifier tag = tab.Tag as CodeIdentifier;
                if (tag != null)
                {
                    return tag.Resolve(this.assemblyManager, null);
                }
            }
            return null;
        }

        /// <summary>
        /// Yields the object for the selected tab, or null when there is no view model or no
        /// selection.
        /// </summary>
        protected virtual object ResolveSelectedItem()
        {
            return this.ResolveTabItem((this.tabHostViewModel == null) || (this.tabHostViewModel.SelectedItem == null) ? null : this.tabHostViewModel.SelectedItem);
        }

        /// <summary>
        /// Lets callers outside the panel suppress OpenItem while they drive the browser
        /// themselves.
        /// </summary>
        public void SetNavigating(bool value)
        {
            this.navigating = value;
        }

        /// <summary>
        /// For back, forward and return-to-existing-tab moves, the browser is moved to the tab's
        /// item so the two stay in step. Every selection change, including one that opens a
        /// brand-new tab, then redraws the content.
        /// </summary>
        private void OnSelectedTabChanged(object sender, TabHostViewModelEventArgs e)
        {
            if ((e.IsBack || e.IsForward) || e.IsReturnToExistingTab)
            {
                Reflector.Application.UserInterface.CustomControls.ITabModel tabModel = e.TabModel;
                if (tabModel != null)
                {
                    object obj2 = this.ResolveTabItem(tabModel);
                    if (obj2 != null)
                    {
                        // The try/finally clears the flag even if SelectItem throws; otherwise
                        // later browser selections would never open tabs again.
                        this.navigating = true;
                        try
                        {
                            this.SelectItem(obj2, false);
                        }
                        finally
                        {
                            this.navigating = false;
                        }
                    }
                }
            }
            this.RefreshView(true, false, false);
        }

        /// <summary>
        /// Excludes browser grouping and error nodes. Any other object counts as viewable, but
        /// OpenItem still requires it to be an AssemblyBrowserItem with a non-null Value.
        /// </summary>
        private static bool IsViewable(object item)
        {
            return (((!(item is Reflector.Application.Browser.AssemblyItem.ResourcesItem) && !(item is ModuleGroupNode.NestedGroupNode)) && (!(item is Reflector.Browser.BaseTypeItem) && !(item is Reflector.Browser.DerivedTypesItem))) && ((!(item is AssemblyReferenceItem) && !(item is ModuleReferenceItem)) && !(item is Reflector.Browser.ErrorItem)));
        }

        /// <summary>
        /// Ignored while navigating. Otherwise it wraps the browser item's value in a tab model and
        /// either adds a new tab or replaces the content of the current tab; the resulting
        /// selection change triggers RefreshView.
        /// </summary>
        private void OpenItem(object item, bool newTab)
        {
            if (!this.navigating)
            {
                this.EnsureViewModel();
                if (((this.tabHostViewModel != null) && (item != null)) && DisassemblerPanel.IsViewable(item))
                {
                    AssemblyBrowserItem browserItem = item as AssemblyBrowserItem;
                    if (browserItem != null)
                    {
                        object obj2 = browserItem.Value;
                        if (obj2 != null)
                        {
                            Reflector.Application.UserInterface.CustomControls.ITabModel model = TabModelFactory.CreateTabModel(obj2);
                            if (newTab)
                            {
                                this.tabHostViewModel.AddTab(model);
                            }
                            else
                            {
                                this.tabHostViewModel.OpenInCurrentTab(model);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// When the browser supports IActiveItemBrowser, the newTab wish is passed along. With only
        /// the basic notifier, ActiveItem is set and newTab is dropped.
        /// </summary>
        private void SelectItem(object value, bool newTab)
        {
            IActiveItemBrowser item = this.activeItemNotifier as IActiveItemBrowser;
            if (item == null)
            {
                this.activeItemNotifier.ActiveItem = value;
            }
            else
            {
                item.SetActiveItem(value, newTab);
            }
        }

        /// <summary>
        /// Registered on the source view in GetSourceView. It forwards the chosen target to the
        /// browser and honours the event's new-tab request.
        /// </summary>
        private void OnItemSelected(object sender, ItemSelectionEventArgs e)
        {
            this.SelectItem(e.Target, e.OpenInNewTab());
        }

        /// <summary>
        /// Fired by the documentation control with a documentation-comment id. Ids that do not
        /// resolve are ignored. Resolved targets are set as ActiveItem directly, so they never open
        /// a new tab.
        /// </summary>
        private void OnMemberRequested(object sender, MemberRequestArgs e)
        {
            object target = new DocCommentId(e.GetMemberId()).Resolve(this.assemblyManager);
            if (target != null)
            {
                this.activeItemNotifier.ActiveItem = target;
            }
        }

        /// <summary>
        /// The loop runs backwards so that RemoveAt does not shift the indexes still to be visited;
        /// every child except the tab host is removed.
        /// </summary>
        private void RemoveContentControls()
        {
            for (int i = this.Controls.Count - 1; i >= 0; i--)
            {
                if (this.Controls[i] != this.tabHost)
                {
                    this.Controls.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Builds or reuses the content controls for the selected tab and rewrites its content.
        /// expandTypes and expandMethods come only from the expand links; every other caller passes
        /// false, so any refresh from those callers shows namespaces and types collapsed.
        /// </summary>
        private void RefreshView(bool reload, bool expandTypes, bool expandMethods)
        {
            // When the panel is detached, the existing output is cleared and nothing is built.
            if (this.Parent == null)
            {
                if (this.formatter != null)
                {
                    this.formatter.Reset();
                    this.formatter.Flush();
                }
                if (this.resourceViewer != null)
                {
                    this.resourceViewer.Value = null;
                }
            }
            else
            {
                Font font = this.Parent.Font;
                // With no view model or no tabs, only the tab strip and the prompt message are
                // shown.
                if ((this.tabHostViewModel == null) || (this.tabHostViewModel.Count == 0))
                {
                    this.RemoveContentControls();
                    // Only the font name is compared, so a bold copy of the parent's font is made
                    // when the family changes or no font is set yet.
                    if ((this.messagePanel.Font == null) || (this.messagePanel.Font.Name != font.Name))
                    {
                        this.messagePanel.Font = new Font(font, font.Style | FontStyle.Bold);
                    }
                    this.Controls.Add(this.messagePanel);
                }
                else
                {
                    IConfiguration disassemblerConfiguration = this.configurationManager["Disassembler"];
                    // The default is "Formatted", which, unless plainText is set, selects source
                    // plus documentation pane. Any other value, such as "Xml", selects source
                    // only. "Xml" also turns on inline documentation further down.
                    string property = disassemblerConfiguration.GetProperty("Documentation", "Formatted");
                    ViewMode mode = ((property == "Formatted") && !this.plainText) ? ViewMode.SourceAndDocumentation : ViewMode.Source;
                    object fromModel = this.ResolveSelectedItem();
                    // A resource always overrides the documentation setting.
                    if (fromModel is IResource)
                    {
                        mode = ViewMode.Resource;
                    }
                    // Example: moving from a method tab to a resource tab changes Source to
                    // Resource, so the source controls are swapped for the viewer. Leaving the
                    // empty state rebuilds even if the mode is unchanged, because the message
                    // panel must go.
                    if ((mode != this.viewMode) || this.Controls.Contains(this.messagePanel))
                    {
                        this.RemoveContentControls();
                        switch (mode)
                        {
                            case ViewMode.Resource:
                                this.Controls.Add(this.GetResourceViewer());
                                break;

                            case ViewMode.Source:
                                this.Controls.Add(this.GetSourceView());
                                break;

                            // The controls are added in this order; the splitter and the
                            // documentation control both dock to the bottom.
                            case ViewMode.SourceAndDocumentation:
                                this.Controls.Add(this.GetSourceView());
                                this.Controls.Add(this.GetSplitter());
                                this.Controls.Add(this.GetDocumentationControl());
                                break;
                        }
                        this.viewMode = mode;
                    }
                    // In either source mode, the formatter is reset and refilled for the resolved
                    // item. The rendering branches below are separate type tests, so an object
                    // matching more than one kind is written once for each match.
                    if ((this.viewMode == ViewMode.Source) || (this.viewMode == ViewMode.SourceAndDocumentation))
                    {
                        // The cursor is saved because namespace rendering and method expansion
                        // switch to the wait cursor; the finally restores it even if rendering
                        // throws.
                        Cursor current = Cursor.Current;
                        try
                        {
                            this.formatter.SetBold(false);
                            // The "Indentation" setting, default "4", is parsed with the invariant
                            // culture and passed to SetFontSize. A value that is not an integer
                            // makes int.Parse throw.
                            this.formatter.SetFontSize(int.Parse(disassemblerConfiguration.GetProperty("Indentation", "4"), CultureInfo.InvariantCulture));
                            this.formatter.Reset();
                            // The writer settings start from the disassembler configuration, then
                            // fixed overrides follow. ShowMethodDeclarationBody starts false and
                            // is changed per item kind below.
                            LanguageWriterConfiguration configuration = new LanguageWriterConfiguration();
                            configuration.SetBaseConfiguration(disassemblerConfiguration);
                            configuration.Visibility = this.visibilityConfiguration;
                            configuration["ShowCustomAttributes"] = "true";
                            configuration["ShowNamespaceImports"] = "false";
                            configuration["ShowNamespaceBody"] = "true";
                            configuration["ShowTypeDeclarationBody"] = "true";
                            configuration["ShowMethodDeclarationBody"] = "false";
                            configuration["ShowDocumentation"] = (property == "Xml") ? "true" : "false";
                            // The pane is shown only when the item is an IDocumentationProvider
                            // with non-empty text. Otherwise the splitter and pane are hidden but
                            // stay in Controls, so later items can show them again without a
                            // rebuild.
                            if ((mode == ViewMode.SourceAndDocumentation) && !this.plainText)
                            {
                                string documentation = string.Empty;
                                IDocumentationProvider provider = fromModel as IDocumentationProvider;
                                if (provider != null)
                                {
                                    documentation = provider.Documentation;
                                }
                                if ((documentation != null) && (documentation.Length != 0))
                                {
                                    this.splitter.Visible = true;
                                    this.documentationControl.Visible = true;
                                    this.documentationControl.Documentation = documentation;
                                    // A parent font of Segoe UI at 9 points maps to Verdana 8.25;
                                    // any other parent font maps to Verdana at the parent's size.
                                    // For example, 10-point Tahoma gives Verdana 10.
                                    this.documentationControl.Font = ((font.Name == "Segoe UI") && (font.SizeInPoints == 9f)) ? new Font("Verdana", 8.25f) : new Font("Verdana", font.SizeInPoints);
                                }
                                else
									{
									this.splitter.Visible = false;
									this.documentationControl.Visible = false;
									}
                            }
                            // The resolver is wrapped for the duration of the writing below and
                            // put back at the end of the try block.
                            IFormatter output = this.formatter;
                            ILanguage language = this.ActiveLanguage;
                            IAssemblyResolver resolver = this.assemblyManager.Resolver;
                            this.assemblyManager.Resolver = new AssemblyResolverWrapper(resolver);
                            // One translator serves every branch. It is used both to translate
                            // items, when the language asks for translation, and to configure each
                            // writer.
                            ITranslator translator = this.translatorManager.CreateDisassembler(null, null);
                            UsageTracker.TrackLanguage(language.Name, this.configurationManager);

                            // An assembly is written only when its Status is null or empty; an
                            // assembly with a status produces no output here. Any failure is
                            // reported along with the assembly's name.
                            IAssembly item = fromModel as IAssembly;
                            if (item != null)
                            {
                                try
                                {
                                    if ((item.Status == null) || (item.Status.Length == 0))
                                    {
                                        if (language.Translate)
                                        {
                                            item = translator.TranslateAssembly(item, false);
                                        }
                                        DisassemblerPanel.CreateWriter(language, output, configuration, translator).WriteAssembly(item);
                                    }
                                }
                                catch (Exception exception)
                                {
                                    this.ReportTranslationFailure(output, exception, item.ToString(), item);
                                }
                            }
                            else
                            {
                                // Assembly references are checked only when the item is not an
                                // IAssembly.
                                IAssemblyReference target = fromModel as IAssemblyReference;
                                if (target != null)
                                {
                                    try
                                    {
                                        if (language.Translate)
                                        {
                                            target = translator.TranslateAssemblyReference(target);
                                        }
                                        DisassemblerPanel.CreateWriter(language, output, configuration, translator).WriteAssemblyReference(target);
                                    }
                                    catch (Exception exception2)
                                    {
                                        this.ReportTranslationFailure(output, exception2, target.ToString(), target);
                                    }
                                }
                            }

                            // Modules are tested independently of the assembly checks above. A
                            // failure is reported against the module's own assembly.
                            IModule module = fromModel as IModule;
                            if (module != null)
                            {
                                try
                                {
                                    if (language.Translate)
                                    {
                                        module = translator.TranslateModule(module, false);
                                    }
                                    DisassemblerPanel.CreateWriter(language, output, configuration, translator).WriteModule(module);
                                }
                                catch (Exception exception3)
                                {
                                    this.ReportTranslationFailure(output, exception3, module.ToString(), module.Assembly);
                                }
                            }
                            else
                            {
                                // Module-reference failures are reported without an assembly, so
                                // the message's assembly part is empty.
                                IModuleReference reference = fromModel as IModuleReference;
                                if (reference != null)
                                {
                                    try
                                    {
                                        if (language.Translate)
                                        {
                                            reference = translator.TranslateModuleReference(reference);
                                        }
                                        DisassemblerPanel.CreateWriter(language, output, configuration, translator).WriteModuleReference(reference);
                                    }
                                    catch (Exception exception4)
                                    {
                                        this.ReportTranslationFailure(output, exception4, reference.ToString(), null);
                                    }
                                }
                            }

                            // Translation depth and ShowTypeDeclarationBody both follow
                            // expandTypes, so a collapsed namespace lists its types without their
                            // bodies.
                            INamespace namespaceDeclaration = fromModel as INamespace;
                            if (namespaceDeclaration != null)
                            {
                                try
                                {
                                    Cursor.Current = Cursors.WaitCursor;
                                    if (language.Translate)
                                    {
                                        namespaceDeclaration = translator.TranslateNamespace(namespaceDeclaration, expandTypes);
                                    }
                                    configuration["ShowTypeDeclarationBody"] = expandTypes ? "true" : "false";
                                    DisassemblerPanel.CreateWriter(language, output, configuration, translator).WriteNamespace(namespaceDeclaration);
                                }
                                catch (Exception exception5)
                                {
                                    this.ReportTranslationFailure(output, exception5, namespaceDeclaration.Name, null);
                                }
                                // The link is bound after the try/catch, so it appears even if
                                // writing failed. Clicking it re-enters RefreshView with
                                // expandTypes flipped.
                                if (namespaceDeclaration.Types.Count > 0)
                                {
                                    if (!expandTypes)
                                    {
                                        this.formatter.Bind("Expand Types", new EventHandler(this.OnExpandTypes));
                                    }
                                    else
                                    {
                                        this.formatter.Bind("Collapse Types", new EventHandler(this.OnCollapseTypes));
                                    }
                                }
                            }

                            // The wait cursor is used only when expanding, since only then are
                            // method bodies translated and written.
                            ITypeDeclaration declaration = fromModel as ITypeDeclaration;
                            if (declaration != null)
                            {
                                try
                                {
                                    if (expandMethods)
                                    {
                                        Cursor.Current = Cursors.WaitCursor;
                                    }
                                    if (language.Translate)
                                    {
                                        declaration = translator.TranslateTypeDeclaration(declaration, true, expandMethods);
                                    }
                                    configuration["ShowMethodDeclarationBody"] = expandMethods ? "true" : "false";
                                    DisassemblerPanel.CreateWriter(language, output, configuration, translator).WriteTypeDeclaration(declaration);
                                }
                                catch (Exception exception6)
                                {
                                    this.ReportTranslationFailure(output, exception6, NameFormatter.GetFullName(declaration), NameFormatter.GetAssembly(declaration));
                                }
                                // Interfaces, delegates and types with no methods, properties,
                                // events or nested types get no link. A class that has only
                                // fields, for example, shows no "Expand Methods" link.
                                if ((!declaration.Interface && !NameFormatter.IsDelegate(declaration)) && (((((declaration.Methods.Count > 0) || (declaration.Properties.Count > 0)) || (declaration.Events.Count > 0)) || (declaration.NestedTypes.Count > 0))))
                                {
                                    if (!expandMethods)
                                    {
                                        this.formatter.Bind("Expand Methods", new EventHandler(this.OnExpandMethods));
                                    }
                                    else
                                    {
                                        this.formatter.Bind("Collapse Methods", new EventHandler(this.OnCollapseMethods));
                                    }
                                }
                            }

                            IFieldDeclaration field = fromModel as IFieldDeclaration;
                            if (field != null)
                            {
                                try
                                {
                                    if (language.Translate)
                                    {
                                        field = translator.TranslateFieldDeclaration(field);
                                    }
                                    // Single fields, methods, properties and events are always
                                    // written with their bodies, whatever the expand flags say.
                                    configuration["ShowMethodDeclarationBody"] = "true";
                                    DisassemblerPanel.CreateWriter(language, output, configuration, translator).WriteFieldDeclaration(field);
                                }
                                catch (Exception exception7)
                                {
                                    this.ReportTranslationFailure(output, exception7, NameFormatter.GetMemberName(field), NameFormatter.GetAssembly(field.DeclaringType));
                                }
                            }

                            IMethodDeclaration method = fromModel as IMethodDeclaration;
                            if (method != null)
                            {
                                try
                                {
                                    if (language.Translate)
                                    {
                                        method = translator.TranslateMethodDeclaration(method);
                                    }
                                    configuration["ShowMethodDeclarationBody"] = "true";
                                    DisassemblerPanel.CreateWriter(language, output, configuration, translator).WriteMethodDeclaration(method);
                                }
                                catch (Exception exception8)
                                {
                                    this.ReportTranslationFailure(output, exception8, NameFormatter.GetMemberName(method), NameFormatter.GetAssembly(method.DeclaringType));
                                }
                            }

                            IPropertyDeclaration propertyDeclaration = fromModel as IPropertyDeclaration;
                            if (propertyDeclaration != null)
                            {
                                try
                                {
                                    if (language.Translate)
                                    {
                                        propertyDeclaration = translator.TranslatePropertyDeclaration(propertyDeclaration);
                                    }
                                    configuration["ShowMethodDeclarationBody"] = "true";
                                    DisassemblerPanel.CreateWriter(language, output, configuration, translator).WritePropertyDeclaration(propertyDeclaration);
                                }
                                catch (Exception exception9)
                                {
                                    this.ReportTranslationFailure(output, exception9, NameFormatter.GetMemberName(propertyDeclaration), NameFormatter.GetAssembly(propertyDeclaration.DeclaringType as ITypeReference));
                                }
                            }

                            IEventDeclaration eventDeclaration = fromModel as IEventDeclaration;
                            if (eventDeclaration != null)
                            {
                                try
                                {
                                    if (language.Translate)
                                    {
                                        eventDeclaration = translator.TranslateEventDeclaration(eventDeclaration);
                                    }
                                    configuration["ShowMethodDeclarationBody"] = "true";
                                    DisassemblerPanel.CreateWriter(language, output, configuration, translator).WriteEventDeclaration(eventDeclaration);
                                }
                                catch (Exception exception10)
                                {
                                    this.ReportTranslationFailure(output, exception10, NameFormatter.GetMemberName(eventDeclaration), NameFormatter.GetAssembly(eventDeclaration.DeclaringType));
                                }
                            }

                            // Puts back the resolver that was in place before the wrapper. Flush
                            // then pushes the accumulated output to the view.
                            this.assemblyManager.Resolver = resolver;
                            this.formatter.Flush();
                        }
                        finally
                        {
                            Cursor.Current = current;
                        }
                    }
                    // The viewer is cleared first, so a selection that is not a resource leaves it
                    // empty instead of showing the previous resource.
                    if (this.viewMode == ViewMode.Resource)
                    {
                        this.resourceViewer.Value = null;
                        IResource resource = fromModel as IResource;
                        if (resource != null)
                        {
                            this.resourceViewer.Value = resource;
                        }
                    }
                }
            }
            // In WinForms docking, the control at the back is laid out first. Sending the tab host
            // to the back lets it claim the top edge before the content controls fill the rest.
            this.tabHost.SendToBack();
        }

        /// <summary>
        /// Builds a language writer for the formatter and configuration. The translator is handed
        /// over only when it is non-null and the writer implements
        /// ILanguageWriterTranslatorConfiguration.
        /// </summary>
        private static ILanguageWriter CreateWriter(ILanguage language, IFormatter formatter, ILanguageWriterConfiguration configuration, ITranslator translator)
        {
            ILanguageWriter writer = language.GetWriter(formatter, configuration);
            if (translator != null)
            {
                ILanguageWriterTranslatorConfiguration translatorConfiguration = writer as ILanguageWriterTranslatorConfiguration;
                if (translatorConfiguration != null)
                {
                    translatorConfiguration.SetTranslator(translator);
                }
            }
            return writer;
        }

        /// <summary>
        /// Builds a message such as "Translation failure in 'N.T' in ''." (the assembly part is
        /// empty when no assembly is given). The throw is posted to the message loop, so the
        /// current refresh can continue and flush its output before the error surfaces on the UI
        /// thread.
        /// </summary>
        private void ReportTranslationFailure(IFormatter formatter, Exception exception, string name, IAssemblyReference assembly)
        {
            Exception ex = new TargetInvocationException(string.Format(CultureInfo.InvariantCulture, "Translation failure in '{0}' in '{1}'.", new object[] { name, (assembly == null) ? string.Empty : assembly.ToString() }), exception);
            this.BeginInvoke(new RethrowCallback(new ExceptionRethrower(ex).Rethrow));
        }

        /// <summary>
        /// The four link handlers differ only in the flags they pass. Both collapse handlers pass
        /// all false, the same as an ordinary refresh.
        /// </summary>
        private void OnExpandTypes(object sender, EventArgs e)
        {
            this.RefreshView(false, true, false);
        }

        private void OnExpandMethods(object sender, EventArgs e)
        {
            this.RefreshView(false, false, true);
        }

        private void OnCollapseTypes(object sender, EventArgs e)
        {
            this.RefreshView(false, false, false);
        }

        private void OnCollapseMethods(object sender, EventArgs e)
        {
            this.RefreshView(false, false, false);
        }

        /// <summary>
        /// Created on first use and kept for the panel's lifetime. Both view types get identical
        /// setup: italic on, the panel's font, and the item-selection handler. The final cast means
        /// both must derive from Control.
        /// </summary>
        private Control GetSourceView()
        {
            if (this.formatter == null)
            {
                if (this.plainText)
                {
                    this.formatter = new PlainTextView();
                    this.formatter.SetItalic(true);
                    this.formatter.Font = this.Font;
                    this.formatter.AddProgressHandler(new ItemSelectionEventHandler(this.OnItemSelected));
                }
                else
                {
                    this.formatter = new DisassemblyView(this.commandBarManager, false);
                    this.formatter.SetItalic(true);
                    this.formatter.Font = this.Font;
                    this.formatter.AddProgressHandler(new ItemSelectionEventHandler(this.OnItemSelected));
                }
            }
            return (Control) this.formatter;
        }

        /// <summary>
        /// Created once and docked to the bottom without a border; its Visible state is managed in
        /// RefreshView.
        /// </summary>
        private Splitter GetSplitter()
        {
            if (this.splitter == null)
            {
                this.splitter = new Splitter
                {
                    Dock = DockStyle.Bottom,
                    BorderStyle = BorderStyle.None
                };
            }
            return this.splitter;
        }

        /// <summary>
        /// Created once and docked to the bottom. Its member requests are routed to
        /// OnMemberRequested, and its height follows OnSizeChanged.
        /// </summary>
        private DocumentationControl GetDocumentationControl()
        {
            if (this.documentationControl == null)
            {
                this.documentationControl = new DocumentationControl(this.commandBarManager)
                {
                    Dock = DockStyle.Bottom
                };
                this.documentationControl.AddMemberRequestHandler(new MemberRequestEventHandler(this.OnMemberRequested));
            }
            return this.documentationControl;
        }

        /// <summary>
        /// Created once; RefreshView sets or clears its Value.
        /// </summary>
        private ResourceViewer GetResourceViewer()
        {
            if (this.resourceViewer == null)
            {
                this.resourceViewer = new ResourceViewer(this.commandBarManager);
            }
            return this.resourceViewer;
        }

        /// <summary>
        /// Closing the tab host counts as closing the whole panel.
        /// </summary>
        private void OnTabHostClosed(object sender, RoutedEventArgs e)
        {
            this.RaiseClosed();
        }

        /// <summary>
        /// Does nothing when no tabs were saved. Existing tabs are replaced only if loading
        /// returned at least one tab, and the saved selection is restored only when one was stored.
        /// </summary>
        public void RestoreTabs()
        {
            if (this.tabPersistenceManager.HasSavedTabs)
            {
                this.EnsureViewModel();
                System.Collections.Generic.ICollection<Reflector.Application.UserInterface.CustomControls.ITabModel> tabs = new System.Collections.Generic.List<Reflector.Application.UserInterface.CustomControls.ITabModel>();
                Reflector.Application.UserInterface.CustomControls.ITabModel selectedTab = null;
                // LoadTabs fills the list and the selected tab through their ref parameters.
                this.tabPersistenceManager.LoadTabs(ref tabs, ref selectedTab);
                if (tabs.Count > 0)
                {
                    this.tabHostViewModel.Clear();
                    foreach (Reflector.Application.UserInterface.CustomControls.ITabModel model2 in tabs)
                    {
                        this.tabHostViewModel.AddTab(model2);
                    }
                    if (selectedTab != null)
                    {
                        this.tabHostViewModel.SelectedItem = selectedTab;
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing before the view model exists; QueryStatus reports the same condition
        /// through CanMoveToNextTab.
        /// </summary>
        private void MoveToNextTab()
        {
            XTrace.WriteLog(0x13d);
            if (this.tabHostViewModel != null)
            {
                this.tabHostViewModel.MoveToNextTab();
            }
        }

        private void MoveToPreviousTab()
        {
            XTrace.WriteLog(0x13e);
            if (this.tabHostViewModel != null)
            {
                this.tabHostViewModel.MoveToPreviousTab();
            }
        }

        /// <summary>
        /// Attaching to a parent builds the content; detaching takes the cleanup path at the top of
        /// RefreshView.
        /// </summary>
        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);
            this.RefreshView(false, false, false);
        }

        /// <summary>
        /// The documentation pane keeps one third of the panel's height; a 600-pixel panel gives a
        /// 200-pixel pane. Nothing changes until the pane has been created.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            if (this.documentationControl != null)
            {
                this.documentationControl.Height = this.Height / 3;
            }
            base.OnSizeChanged(e);
        }

        /// <summary>
        /// Close is always enabled. Next and previous depend on the view model, and null or unknown
        /// commands report false.
        /// </summary>
        public bool QueryStatus(string command)
        {
            string text1 = command;
            if (text1 != null)
            {
                switch (text1)
                {
                    case "Disassembler.CloseCurrentTab":
                        return true;

                    case "Disassembler.NextTab":
                        return this.CanMoveToNextTab;

                    case "Disassembler.PreviousTab":
                        return this.CanMoveToPreviousTab;
                }
            }
            return false;
        }

        /// <summary>
        /// EnsureViewModel guarantees a view model, so saving works even before any tab was opened.
        /// Both the tab order and the selection are stored.
        /// </summary>
        public void SaveTabs()
        {
            this.EnsureViewModel();
            this.tabPersistenceManager.SaveTabs(this.tabHostViewModel.OrderedTabs, this.tabHostViewModel.SelectedItem);
        }

        /// <summary>
        /// A non-null value set here takes precedence; null falls back to the language manager's
        /// active language.
        /// </summary>
        public ILanguage ActiveLanguage
        {
            get => (this.activeLanguage != null) ? this.activeLanguage : this.languageManager.ActiveLanguage;
            
            set => this.activeLanguage = value;
        }

        private bool CanMoveToNextTab
        {
            get
            {
                return ((this.tabHostViewModel != null) && this.tabHostViewModel.CanMoveToNextTab);
            }
        }

        private bool CanMoveToPreviousTab
        {
            get
            {
                return ((this.tabHostViewModel != null) && this.tabHostViewModel.CanMoveToPreviousTab);
            }
        }

        /// <summary>
        /// Setting the font also updates the formatter if it already exists; a formatter created
        /// later copies the panel font in GetSourceView.
        /// </summary>
        public override Font Font
        {
            get => base.Font;

            set
            {
                base.Font = value;
                if (this.formatter != null)
                {
                    this.formatter.Font = value;
                }
            }
        }
    }
}
