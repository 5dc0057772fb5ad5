/*
 * Shows one assembly as a node in the browser tree, with its name and an icon chosen by whether
 * the assembly reports a load status. Children are built lazily: setting the assembly adds a
 * placeholder child, and expanding the node adds one node per module, an optional resources node
 * and, for an assembly with a status, an error node. Menu commands arrive as strings through
 * QueryStatus, which enables them, and Execute, which sends them to private handlers that reach
 * the rest of the application through GetService. The nested resources node uses the same
 * prepare-then-expand pattern for the assembly's sorted resources.
 */
using System;
using System.Collections;
using System.Windows.Forms;

using Reflector.CodeModel;
using Reflector.Common;
using Reflector.Documentation;
using Reflector.Browser;
using Reflector.NS013;

namespace Reflector.Application.Browser
{
    public class AssemblyItem : AssemblyBrowserItem
	{
		public AssemblyItem()
		{

		}

        /// <summary>
        /// The assembly is kept in the base item's Value, and the getter casts it, so a Value that
        /// is not an assembly throws here.
        /// </summary>
        public IAssembly Assembly
        {
            get { return (IAssembly) Value; }
            // The setter clears the text and icon of any previous assembly before storing the new
            // one. It then names the node and picks one of two icons by IsAssemblyLoaded, so a
            // null value leaves the node blank. PerformPrepareItem runs in every case, and
            // OnPrepareItem adds the placeholder child only when a value is present.
            set
            {
                if (Value != null)
                {
                    ImageIndex = SelectedImageIndex = 151;
                    Text = string.Empty;
                }

                Value = value;

                if (Value != null)
                {
                    Text = value.Name;

                    if (IsAssemblyLoaded())
                    {
                        ImageIndex = SelectedImageIndex = 151;
                    }
                    else
                    {
                        ImageIndex = SelectedImageIndex = 166;
                    }
                }

                PerformPrepareItem();
            }
        }

        public override string CommandBar
		{
			get { return "Browser.Assembly"; }
		}

		/// <summary>
		/// Activation opens the disassembler, the same handler as the ShowDisassembler command.
		/// </summary>
		public override void Activate()
		{
			ShowDisassembler();
		}

		/// <summary>
		/// Asks the assembly manager to unload this node's assembly when that service exists; the
		/// forced collection runs either way.
		/// </summary>
		public void Close()
		{
            XTrace.WriteLog(304u);
            IAssemblyManager assemblyManager = (IAssemblyManager) GetService(typeof(IAssemblyManager));

            if (assemblyManager != null)
            {
                assemblyManager.Unload(Assembly);
            }

            GC.Collect();
		}

		private void Copy()
		{
			XTrace.WriteLog(302u);
			CopyToClipboard(Assembly.ToString());
		}

		/// <summary>
		/// Command names not listed here are ignored; QueryStatus decides which of these are
		/// enabled.
		/// </summary>
		public override void Execute(string commandName)
		{
			switch (commandName)
			{
				case "ActiveItem.ShowDisassembler":
                    ShowDisassembler();
					break;
				case "ActiveItem.FileDisassembler":
					FileDisassembler();
					break;
				case "ActiveItem.ShowAnalyzer":
					ShowAnalyzer();
					break;
				case "ActiveItem.GoToEntryPoint":
					GoToEntryPoint();
					break;
				case "ActiveItem.Close":
					Close();
					break;
				case "ActiveItem.Copy":
					Copy();
					break;
				case "ActiveItem.ToggleBookmark":
					ToggleBookmark();
					break;
			}
		}

        /// <summary>
        /// Copy, Close, ShowDisassembler, ShowAnalyzer and ToggleBookmark are always enabled.
        /// GoToEntryPoint needs an entry point, FileDisassembler needs an assembly without a load
        /// status, and any other name goes to the base item.
        /// </summary>
        public override bool QueryStatus(string commandName)
		{
			switch (commandName)
			{
				case "ActiveItem.Copy":
				case "ActiveItem.Close":
				case "ActiveItem.ShowDisassembler":
				case "ActiveItem.ShowAnalyzer":
                case "ActiveItem.ToggleBookmark":
					return true;

				case "ActiveItem.GoToEntryPoint":
					return QueryEntryPointStatus();

				case "ActiveItem.FileDisassembler":
					return IsAssemblyLoaded();
			}

			return base.QueryStatus(commandName);
		}

		/// <summary>
		/// Forces expansion first so the module children exist, then matches by reference identity;
		/// the object casts keep any overloaded equality out of the comparison. Returns null when
		/// no child holds that module instance.
		/// </summary>
		internal ModuleGroupNode FindModuleNode(IModule module)
		{
			PerformExpandItem();

			foreach (TreeNode node in Nodes)
			{
				ModuleGroupNode moduleItem = node as ModuleGroupNode;

				if (moduleItem != null)
				{
					if ((object) module == (object) moduleItem.Module)
						return moduleItem;
				}
			}

			return null;
		}

		/// <summary>
		/// Delegates to the first resources child. OnExpandItem adds that child only when the
		/// assembly has resources, so an assembly without resources yields null.
		/// </summary>
		internal ResourceBrowserItem FindResourceNode(IResource resource)
		{
			PerformExpandItem();

			foreach (TreeNode node in Nodes)
			{
				ResourcesItem resourcesItem = node as ResourcesItem;

				if (resourcesItem != null)
				{
					return resourcesItem.FindResourceNode(resource);
				}
			}

			return null;
		}

		/// <summary>
		/// Makes the entry point the browser's active item; QueryStatus enables this command only
		/// when EntryPoint is non-null.
		/// </summary>
		private void GoToEntryPoint()
		{
			XTrace.WriteLog(301u);
			IAssemblyBrowser assemblyBrowser = (IAssemblyBrowser)GetService(typeof(IAssemblyBrowser));
			assemblyBrowser.ActiveItem = Assembly.EntryPoint;
		}

		private void FileDisassembler()
		{
            XTrace.WriteLog(303u);

			IAssemblyManager assemblyManager = (IAssemblyManager)GetService(typeof(IAssemblyManager));
			ILanguageManager languageManager = (ILanguageManager)GetService(typeof(ILanguageManager));
			ITranslatorManager translatorManager = (ITranslatorManager)GetService(typeof(ITranslatorManager));
			IConfigurationManager configurationManager = (IConfigurationManager)GetService(typeof(IConfigurationManager));

            // The Optimization setting of the Disassembler section, or "2.0" when it is unset, is
            // passed to the export helper as a string.
            string optimization = configurationManager["Disassembler"].GetProperty("Optimization", "2.0");

			ILanguage language = languageManager.ActiveLanguage;

			FrmExport frmFileDisassembler = new FrmExport();
            frmFileDisassembler.Attach(new ExportHelper(Assembly, assemblyManager, language, translatorManager, optimization));
			// The window manager becomes the dialog's owner only if it implements IWin32Window;
			// otherwise the as cast yields null and the dialog has no owner.
			frmFileDisassembler.ShowDialog(GetService(typeof (IWindowManager)) as IWin32Window);
		}

		/// <summary>
		/// Builds the children in display order: one node per module, then a single resources node
		/// when there is at least one resource, then an error node carrying Assembly.Status when
		/// the assembly has a status. Each child is added to Nodes before its property is set.
		/// </summary>
		protected override void OnExpandItem(EventArgs e)
		{
			foreach (IModule module in Assembly.Modules)
			{
				ModuleGroupNode moduleItem = new ModuleGroupNode();
				Nodes.Add(moduleItem);
				moduleItem.Module = module;
			}

			if (Assembly.Resources.Count > 0)
			{
				ResourcesItem resourcesItem = new ResourcesItem();
				Nodes.Add(resourcesItem);
				resourcesItem.Assembly = Assembly;
			}

		    if (!IsAssemblyLoaded())
		    {
                ErrorItem statusItem = new ErrorItem();
                Nodes.Add(statusItem);
                statusItem.SetMessage(Assembly.Status);
		    }

			base.OnExpandItem(e);
		}

		/// <summary>
		/// Adds an empty child while an assembly is set, so the node has something to expand before
		/// OnExpandItem builds the real children.
		/// </summary>
		protected override void OnPrepareItem(EventArgs e)
		{
			if (Value != null)
			{
				Nodes.Add(new AssemblyBrowserItem());
			}

			base.OnPrepareItem(e);
		}

		public override void Write(IFormatter formatter, ILanguage language, ILanguageWriterConfiguration configuration)
		{
			language.GetWriter(formatter, configuration).WriteAssembly(Assembly);
		}

        /// <summary>
        /// Checks Assembly first, so a node without an assembly reports the command as disabled
        /// instead of throwing.
        /// </summary>
        private bool QueryEntryPointStatus()
        {
            return Assembly != null && Assembly.EntryPoint != null;
        }

        /// <summary>
        /// Reads Value with an as cast, so a missing or non-assembly value gives false. An assembly
        /// counts as loaded only when its Status is null or empty.
        /// </summary>
        private bool IsAssemblyLoaded()
        {
            IAssembly assembly = (Value as IAssembly);
            return (assembly != null && string.IsNullOrEmpty(assembly.Status));
        }


        /// <summary>
        /// Child node that lists the assembly's resources; its own children are built only on
        /// expansion.
        /// </summary>
        internal class ResourcesItem : AssemblyBrowserItem
        {
            // fields
            private IAssembly m_assembly;


            // properties
            public IAssembly Assembly
            {
                get { return m_assembly; }
                // Sets the fixed caption and icon, then prepares the node. OnPrepareItem here adds
                // the placeholder without checking for an assembly.
                set
                {
                    m_assembly = value;
                    Text = "Resources";
                    ImageIndex = SelectedImageIndex = 156;
                    PerformPrepareItem();
                }
            }

            // methods
            internal ResourceBrowserItem FindResourceNode(IResource resource)
            {
                PerformExpandItem();

                foreach (ResourceBrowserItem resourceItem in Nodes)
                {
                    if (resource == resourceItem.GetResource())
                    {
                        return resourceItem;
                    }
                }

                return null;
            }

            /// <summary>
            /// Copies the resources into an ArrayList and sorts the copy by the elements' default
            /// comparison, so the display order is sorted while the assembly's own collection keeps
            /// its order.
            /// </summary>
            private IEnumerable GetResources()
            {
                ArrayList resources = new ArrayList(0);
                resources.AddRange(Assembly.Resources);
                resources.Sort();

                return resources;
            }

            protected override void OnExpandItem(EventArgs e)
            {
                foreach (IResource resource in GetResources())
                {
                    ResourceBrowserItem resourceItem = new ResourceBrowserItem();
                    Nodes.Add(resourceItem);
                    resourceItem.SetResource(resource);
                }

                base.OnExpandItem(e);
            }

            protected override void OnPrepareItem(EventArgs e)
            {
                Nodes.Add(new AssemblyBrowserItem());
                base.OnPrepareItem(e);
            }
        }
    }
}
