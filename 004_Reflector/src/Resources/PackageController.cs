/*
 * Installs the PowerCommands into the host and removes them again. Create adds the Enums options
 * page first and registers two tool windows under the identifiers and captions their controls
 * report. It then fills a command list and hands it to MenuBuilder, which places the menu entries.
 * Unload reverses this through the fields Create sets, so it needs Create to have run first.
 * Unload also removes the two query windows and clears the registered query commands.
 */
using System;
using System.Windows.Forms;
using Reflector;
using Reflector.AssemblyLoading;
using Reflector.CommandBars;
using Reflector.Execution;
using Reflector.NS056;
using Reflector.NS057;
using Reflector.NS058;
using Reflector.Output;
using Reflector.PowerCommands.OptionPages;

namespace Reflector.Resources
{
    /// <summary>
    /// Sets up the PowerCommands: the "Enums" options page, the tool windows, the commands and
    /// their menu entries from the add-in's menu definition; Unload takes them away again.
    /// </summary>
    internal class PackageController
    {
        private IServiceProvider serviceProvider;
        /// <summary>
        /// These fields are filled by Create and used by Unload: the page to take off the options
        /// pages, the builder whose entries to remove, and the query editor to unload.
        /// </summary>
        private EnumAddinPropertyPage enumPage;
        private MenuBuilder menuBuilder;
        private QueryEditor queryEditor;

        public PackageController(IServiceProvider serviceProvider)
        {
            this.serviceProvider = serviceProvider;
        }

        /// <summary>
        /// Looked up through the service provider on each access rather than stored.
        /// </summary>
        private IWindowManager WindowManager
        {
            get { return ServiceLocator.GetService<IWindowManager>(this.serviceProvider); }
        }

        public void Create()
        {
            // The Enum Viewer reads its settings from the options page, so the page comes first.
            this.enumPage = new EnumAddinPropertyPage(this.serviceProvider);
            ServiceLocator.GetService<IPropertyPageManager>(this.serviceProvider).OptionsPages.Add(this.enumPage);
            this.AddWindow(new FrmBitFlagConverter(this.serviceProvider));
            this.AddWindow(new EnumViewerControl(this.serviceProvider));
            UniqueCommandList commands = new UniqueCommandList();
            commands.AddItem(new BitFlagConverter(this.serviceProvider));
            commands.AddItem(new EnumViewer(this.serviceProvider));
            commands.AddItem(new CollapseAll(this.serviceProvider));
            // Its sizes are check boxes, which compatible command bars (CommandBarManager2) lack.
            if (!(ServiceLocator.GetService<ICommandBarManager>(this.serviceProvider) is Reflector.Common.CommandBarManager2))
                commands.AddItem(new DisassemblerTextSize(this.serviceProvider));
            commands.AddItem(new ExportAnalyzerTree(this.serviceProvider));
            commands.AddItem(new ForumLink(this.serviceProvider));
            commands.AddItem(new OpenAsResxInVS2008(this.serviceProvider));
            commands.AddItem(new OpenAsResxInVS2010(this.serviceProvider));
            commands.AddItem(new OpenWithCommand(this.serviceProvider));
            commands.AddItem(new OpenXamlInNotepad(this.serviceProvider));
            commands.AddItem(new OpenXamlWithCommand(this.serviceProvider));
            // The query editor is also kept in a field so Unload can call its Unload.
            commands.AddItem(this.queryEditor = new QueryEditor(this.serviceProvider));
            commands.AddItem(new ReferencedBy(this.serviceProvider));
            commands.AddItem(new BindingRedirect(this.serviceProvider));
            this.menuBuilder = new MenuBuilder(this.serviceProvider, commands);
            // Menus are built last, once every command is in the list.
            this.menuBuilder.Initialize();
        }

        private void AddWindow(Control content)
        {
            // Each window control must implement ICaptionedItem, or this cast throws. Its
            // Identifier is the key the window is registered under.
            ICaptionedItem item = (ICaptionedItem)content;
            this.WindowManager.Windows.Add(item.Identifier, content, item.Caption);
        }

        public void Unload()
        {
            // Menu entries go first, then the windows. The options page that Create added first is
            // removed last.
            this.menuBuilder.RemoveAllItems();
            // These literal identifiers must equal the Identifier values the window controls
            // reported when they were added.
            this.WindowManager.Windows.Remove("BitFlagConverter");
            this.WindowManager.Windows.Remove("EnumViewerWindow");
            this.WindowManager.Windows.Remove("AssemblyListView");
            // Create does not add these two windows. They are removed by the names
            // QueryCommandInitializer provides, the same ones the query runners write to, such as
            // QueryListExecutor.
            this.WindowManager.Windows.Remove(QueryCommandInitializer.OutputWindowName);
            this.WindowManager.Windows.Remove(QueryCommandInitializer.ListWindowName);
            this.queryEditor.Unload();
            QueryCommandRegistry.GetAllCommands().Clear();
            ServiceLocator.GetService<IPropertyPageManager>(this.serviceProvider).OptionsPages.Remove(this.enumPage);
        }
    }
}
