/*
 * Shows loaded assemblies as a tree and gives each kind of node its own context menu, built once
 * in the constructor and registered with the command-bar manager by name. Every menu button
 * carries a command name string. Clicking a button sends that name to the shared command router,
 * which dispatches it to whichever registered target handles it: this control for the Back,
 * Forward and copy commands, or the active view for the rest. Whenever the active view changes,
 * the setter moves the router registration to the new view, refreshes the buttons' enabled state
 * and attaches the matching menu. Overridden key and mouse handlers add selection, activation,
 * expansion and new-tab behaviour on top of the base tree.
 */
namespace Reflector.Browser {
	using System;
	using System.Drawing;
	using System.Runtime.CompilerServices;
	using System.Windows.Forms;
	using Reflector.Common;
	using Reflector.Documentation;
	using Reflector.EventSupport;
	using Reflector.Images;
	using Reflector.Review.Data;

	/// <summary>
	/// Serves both as a router target for the AssemblyBrowser.* command names and as the source of
	/// ActiveItemChanged notifications. The ActiveItem.* names in its menus are not handled by its
	/// own Execute, so they depend on some other router target, such as the active view the
	/// ActiveView setter registers.
	/// </summary>
	internal class AssemblyBrowserTreeView : Reflector.Application.Browser.AssemblyTreeView, Reflector.Application.ICommandTarget, IActiveItemBrowser, IActiveItemNotifier, IAssemblyBrowser {
		/// <summary>
		/// Assigned only through SetConfiguration and read by RefreshAssemblyList without a null
		/// check, so SetConfiguration must be called before the first refresh.
		/// </summary>
		private IConfiguration configuration;
		/// <summary>
		/// Backing delegate for ActiveItemChanged; it stays null until someone subscribes, and
		/// OnActiveItemChanged checks for that before raising.
		/// </summary>
		private EventHandler<AssemblyTreeViewActiveItemChangedEventArgs> activeItemChanged = null;

		/// <summary>
		/// Registers this control with the router before building menus, so its Back and Forward
		/// commands can be queried as soon as a menu is shown. Each menu is registered under a
		/// "Browser.*" name that the ActiveView setter later looks up by the string the active item
		/// returns from its CommandBar property, so the two names must match exactly.
		/// </summary>
		public AssemblyBrowserTreeView(IServiceProvider serviceProvider) : base(serviceProvider) {
			( (ICommandRouter) serviceProvider.GetService(typeof(ICommandRouter)) ).AddTarget(this);

			// Create the menus
			ICommandBarManager manager = (ICommandBarManager) serviceProvider.GetService(typeof(ICommandBarManager));
			// Reused for each menu in turn; every AddContextMenu call yields a new bar that stays
			// registered with the manager under its name after this variable moves on.
			ICommandBar commandBar = null;

			// Browser.Default
			commandBar = manager.CommandBars.AddContextMenu("Browser.Default");
			// Each button stores its command name as its Value. CommandButton_Click forwards that
			// string to the router, and UpdateCommandBarStatus asks the router about the same
			// string to enable or disable the button.
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon17(), "&Back", Keys.Alt | Keys.Left, "AssemblyBrowser.GoBack");
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon18(), "&Forward", Keys.Alt | Keys.Right, "AssemblyBrowser.GoForward");
			// Only the default Back/Forward menu is attached at construction; the ActiveView
			// setter swaps in the menu for the active node's kind. The cast requires the bar
			// object to be a WinForms ContextMenu.
			ContextMenu = (System.Windows.Forms.ContextMenu) commandBar;

			// Browser.Assembly
			commandBar = manager.CommandBars.AddContextMenu("Browser.Assembly");
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon17(), "&Back", Keys.Alt | Keys.Left, "AssemblyBrowser.GoBack");
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon18(), "&Forward", Keys.Alt | Keys.Right, "AssemblyBrowser.GoForward");
			
			commandBar.Items.AddSeparator();
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon20(), "Toggle Bookmar&k", Keys.Control | Keys.K, "ActiveItem.ToggleBookmark");
			
			commandBar.Items.AddSeparator();
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon4(), "&Copy", Keys.Control | Keys.C, "ActiveItem.Copy");
			
			commandBar.Items.AddSeparator();
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon28(), "&Decompile", Keys.None, "ActiveItem.ShowDisassembler");
			// The Analyze icon is read from an embedded resource in the assembly that defines
			// CommandTarget, indexed by its manifest resource name, while the other icons come
			// from CommandBarImages.
			AddCommandButton((ICommandBar) commandBar, ResourceImages.ForAssembly(typeof(CommandTarget).Assembly)["Reflector.Images.analyze_16.png"], "&Analyze", Keys.Control | Keys.R, "ActiveItem.ShowAnalyzer");
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon2(), "E&xport Assembly Source Code...", Keys.None, "ActiveItem.FileDisassembler");
			// A null icon gives a text-only button.
			AddCommandButton((ICommandBar) commandBar, null, "Go To &Entry Point", Keys.None, "ActiveItem.GoToEntryPoint");
			// Delete is also handled in ProcessDialogKey, which closes a selected assembly node
			// directly, together with Backspace.
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon6(), "C&lose Assembly", Keys.Delete, "ActiveItem.Close");
			
			// Browser.AssemblyReference
			commandBar = manager.CommandBars.AddContextMenu("Browser.AssemblyReference");
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon17(), "&Back", Keys.Alt | Keys.Left, "AssemblyBrowser.GoBack");
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon18(), "&Forward", Keys.Alt | Keys.Right, "AssemblyBrowser.GoForward");
			commandBar.Items.AddSeparator();
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon4(), "&Copy", Keys.Control | Keys.C, "ActiveItem.Copy");
			
			commandBar.Items.AddSeparator();
			AddCommandButton((ICommandBar) commandBar, null, "Go To &Assembly", Keys.None, "ActiveItem.GoToAssembly");
			
			// Browser.Module
			commandBar = manager.CommandBars.AddContextMenu("Browser.Module");
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon17(), "&Back", Keys.Alt | Keys.Left, "AssemblyBrowser.GoBack");
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon18(), "&Forward", Keys.Alt | Keys.Right, "AssemblyBrowser.GoForward");
			
			commandBar.Items.AddSeparator();
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon20(), "Toggle Bookmar&k", Keys.Control | Keys.K, "ActiveItem.ToggleBookmark");
			
			commandBar.Items.AddSeparator();
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon4(), "&Copy", Keys.Control | Keys.C, "ActiveItem.Copy");
			
			commandBar.Items.AddSeparator();
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon28(), "&Decompile", Keys.None, "ActiveItem.ShowDisassembler");
			AddCommandButton((ICommandBar) commandBar, ResourceImages.ForAssembly(typeof(CommandTarget).Assembly)["Reflector.Images.analyze_16.png"], "&Analyze", Keys.Control | Keys.R, "ActiveItem.ShowAnalyzer");

			// Browser.ModuleReference
			commandBar = manager.CommandBars.AddContextMenu("Browser.ModuleReference");
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon17(), "&Back", Keys.Alt | Keys.Left, "AssemblyBrowser.GoBack");
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon18(), "&Forward", Keys.Alt | Keys.Right, "AssemblyBrowser.GoForward");
			
			commandBar.Items.AddSeparator();
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon4(), "&Copy", Keys.Control | Keys.C, "ActiveItem.Copy");

			// Browser.Resource
			commandBar = manager.CommandBars.AddContextMenu("Browser.Resource");
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon17(), "&Back", Keys.Alt | Keys.Left, "AssemblyBrowser.GoBack");
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon18(), "&Forward", Keys.Alt | Keys.Right, "AssemblyBrowser.GoForward");
			
			commandBar.Items.AddSeparator();
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon20(), "Toggle Bookmar&k", Keys.Control | Keys.K, "ActiveItem.ToggleBookmark");
			
			commandBar.Items.AddSeparator();
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon4(), "&Copy", Keys.Control | Keys.C, "ActiveItem.Copy");

			commandBar.Items.AddSeparator();
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon28(), "&View Resource", Keys.None, "ActiveItem.ViewResource");
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon2(), "Save &As...", Keys.F12, "ActiveItem.SaveResource");
			
			// Browser.NameSpace
			commandBar = manager.CommandBars.AddContextMenu("Browser.Namespace");
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon17(), "&Back", Keys.Alt | Keys.Left, "AssemblyBrowser.GoBack");
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon18(), "&Forward", Keys.Alt | Keys.Right, "AssemblyBrowser.GoForward");
			
			commandBar.Items.AddSeparator();
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon4(), "&Copy", Keys.Control | Keys.C, "ActiveItem.Copy");
			
			commandBar.Items.AddSeparator();
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon28(), "&Decompile", Keys.None, "ActiveItem.ShowDisassembler");
			AddCommandButton((ICommandBar) commandBar, ResourceImages.ForAssembly(typeof(CommandTarget).Assembly)["Reflector.Images.analyze_16.png"], "&Analyze", Keys.Control | Keys.R, "ActiveItem.ShowAnalyzer");
			AddCommandButton((ICommandBar) commandBar, null, "Search &MSDN", Keys.Control | Keys.M, "ActiveItem.SearchMsdn");
			
			// Browser.TypeDeclaration
			commandBar = manager.CommandBars.AddContextMenu("Browser.TypeDeclaration");
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon17(), "&Back", Keys.Alt | Keys.Left, "AssemblyBrowser.GoBack");
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon18(), "&Forward", Keys.Alt | Keys.Right, "AssemblyBrowser.GoForward");
			
			commandBar.Items.AddSeparator();
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon20(), "Toggle Bookmar&k", Keys.Control | Keys.K, "ActiveItem.ToggleBookmark");
			
			commandBar.Items.AddSeparator();
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon4(), "&Copy", Keys.Control | Keys.C, "ActiveItem.Copy");
			
			commandBar.Items.AddSeparator();
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon28(), "&Decompile", Keys.None, "ActiveItem.ShowDisassembler");
			AddCommandButton((ICommandBar) commandBar, ResourceImages.ForAssembly(typeof(CommandTarget).Assembly)["Reflector.Images.analyze_16.png"], "&Analyze", Keys.Control | Keys.R, "ActiveItem.ShowAnalyzer");
			AddCommandButton((ICommandBar) commandBar, null, "Search &MSDN", Keys.Control | Keys.M, "ActiveItem.SearchMsdn");
			
			commandBar.Items.AddSeparator();
			// Ctrl+T is assigned to a different "Go To ... Type" command in several menus. Only
			// one menu is assigned to ContextMenu at a time, so the shortcut follows the kind of
			// node that is active.
			AddCommandButton((ICommandBar) commandBar, null, "Toggle &Inherited Members", Keys.Control | Keys.I, "ActiveItem.ToggleInheritedMembers");
			AddCommandButton((ICommandBar) commandBar, null, "Go To Base &Type", Keys.Control | Keys.T, "ActiveItem.GoToBaseType");

			// Browser.TypeReference
			commandBar = manager.CommandBars.AddContextMenu("Browser.TypeReference");
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon17(), "&Back", Keys.Alt | Keys.Left, "AssemblyBrowser.GoBack");
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon18(), "&Forward", Keys.Alt | Keys.Right, "AssemblyBrowser.GoForward");
			
			commandBar.Items.AddSeparator();
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon4(), "&Copy", Keys.Control | Keys.C, "ActiveItem.Copy");
			
			commandBar.Items.AddSeparator();
			AddCommandButton((ICommandBar) commandBar, null, "Go To &Type Declaration", Keys.Control | Keys.T, "ActiveItem.GoToTypeDeclaration");

			// Browser.MethodDeclaration
			commandBar = manager.CommandBars.AddContextMenu("Browser.MethodDeclaration");
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon17(), "&Back", Keys.Alt | Keys.Left, "AssemblyBrowser.GoBack");
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon18(), "&Forward", Keys.Alt | Keys.Right, "AssemblyBrowser.GoForward");
			
			commandBar.Items.AddSeparator();
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon20(), "Toggle Bookmar&k", Keys.Control | Keys.K, "ActiveItem.ToggleBookmark");
			
			commandBar.Items.AddSeparator();
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon4(), "&Copy", Keys.Control | Keys.C, "ActiveItem.Copy");
			
			commandBar.Items.AddSeparator();
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon28(), "&Decompile", Keys.None, "ActiveItem.ShowDisassembler");
			AddCommandButton((ICommandBar) commandBar, ResourceImages.ForAssembly(typeof(CommandTarget).Assembly)["Reflector.Images.analyze_16.png"], "&Analyze", Keys.Control | Keys.R, "ActiveItem.ShowAnalyzer");
			AddCommandButton((ICommandBar) commandBar, null, "Search &MSDN", Keys.Control | Keys.M, "ActiveItem.SearchMsdn");

			// Browser.MethodReference
			commandBar = manager.CommandBars.AddContextMenu("Browser.MethodReference");
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon17(), "&Back", Keys.Alt | Keys.Left, "AssemblyBrowser.GoBack");
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon18(), "&Forward", Keys.Alt | Keys.Right, "AssemblyBrowser.GoForward");
			
			commandBar.Items.AddSeparator();
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon4(), "&Copy", Keys.Control | Keys.C, "ActiveItem.Copy");
			
			commandBar.Items.AddSeparator();
			AddCommandButton((ICommandBar) commandBar, null, "Go To &Method Declaration", Keys.None, "ActiveItem.GoToMethodDeclaration");

			// Browser.FieldDeclaration
			commandBar = manager.CommandBars.AddContextMenu("Browser.FieldDeclaration");
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon17(), "&Back", Keys.Alt | Keys.Left, "AssemblyBrowser.GoBack");
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon18(), "&Forward", Keys.Alt | Keys.Right, "AssemblyBrowser.GoForward");
			
			commandBar.Items.AddSeparator();
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon20(), "Toggle Bookmar&k", Keys.Control | Keys.K, "ActiveItem.ToggleBookmark");
			
			commandBar.Items.AddSeparator();
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon4(), "&Copy", Keys.Control | Keys.C, "ActiveItem.Copy");
			
			commandBar.Items.AddSeparator();
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon28(), "&Decompile", Keys.None, "ActiveItem.ShowDisassembler");
			AddCommandButton((ICommandBar) commandBar, ResourceImages.ForAssembly(typeof(CommandTarget).Assembly)["Reflector.Images.analyze_16.png"], "&Analyze", Keys.Control | Keys.R, "ActiveItem.ShowAnalyzer");
			AddCommandButton((ICommandBar) commandBar, null, "Search &MSDN", Keys.Control | Keys.M, "ActiveItem.SearchMsdn");
			
			commandBar.Items.AddSeparator();
			AddCommandButton((ICommandBar) commandBar, null, "Go To Field &Type", Keys.Control | Keys.T, "ActiveItem.GoToFieldType");

			// Browser.PropertyDeclaration
			commandBar = manager.CommandBars.AddContextMenu("Browser.PropertyDeclaration");
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon17(), "&Back", Keys.Alt | Keys.Left, "AssemblyBrowser.GoBack");
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon18(), "&Forward", Keys.Alt | Keys.Right, "AssemblyBrowser.GoForward");
			
			commandBar.Items.AddSeparator();
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon20(), "Toggle Bookmar&k", Keys.Control | Keys.K, "ActiveItem.ToggleBookmark");
			
			commandBar.Items.AddSeparator();
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon4(), "&Copy", Keys.Control | Keys.C, "ActiveItem.Copy");
			
			commandBar.Items.AddSeparator();
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon28(), "&Decompile", Keys.None, "ActiveItem.ShowDisassembler");
			AddCommandButton((ICommandBar) commandBar, ResourceImages.ForAssembly(typeof(CommandTarget).Assembly)["Reflector.Images.analyze_16.png"], "&Analyze", Keys.Control | Keys.R, "ActiveItem.ShowAnalyzer");
			AddCommandButton((ICommandBar) commandBar, null, "Search &MSDN", Keys.Control | Keys.M, "ActiveItem.SearchMsdn");
			
			commandBar.Items.AddSeparator();
			AddCommandButton((ICommandBar) commandBar, null, "Go To Property &Type", Keys.Control | Keys.T, "ActiveItem.GoToPropertyType");

			// Browser.EventDeclaration
			commandBar = manager.CommandBars.AddContextMenu("Browser.EventDeclaration");
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon17(), "&Back", Keys.Alt | Keys.Left, "AssemblyBrowser.GoBack");
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon18(), "&Forward", Keys.Alt | Keys.Right, "AssemblyBrowser.GoForward");
			
			commandBar.Items.AddSeparator();
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon20(), "Toggle Bookmar&k", Keys.Control | Keys.K, "ActiveItem.ToggleBookmark");
			
			commandBar.Items.AddSeparator();
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon4(), "&Copy", Keys.Control | Keys.C, "ActiveItem.Copy");
			
			commandBar.Items.AddSeparator();
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon28(), "&Decompile", Keys.None, "ActiveItem.ShowDisassembler");
			AddCommandButton((ICommandBar) commandBar, ResourceImages.ForAssembly(typeof(CommandTarget).Assembly)["Reflector.Images.analyze_16.png"], "&Analyze", Keys.Control | Keys.R, "ActiveItem.ShowAnalyzer");
			AddCommandButton((ICommandBar) commandBar, null, "Search &MSDN", Keys.Control | Keys.M, "ActiveItem.SearchMsdn");
			
			commandBar.Items.AddSeparator();
			AddCommandButton((ICommandBar) commandBar, null, "Go To Event &Type", Keys.Control | Keys.T, "ActiveItem.GoToEventType");

			// Browser.BaseType
			commandBar = manager.CommandBars.AddContextMenu("Browser.BaseType");
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon17(), "&Back", Keys.Alt | Keys.Left, "AssemblyBrowser.GoBack");
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon18(), "&Forward", Keys.Alt | Keys.Right, "AssemblyBrowser.GoForward");
			commandBar.Items.AddSeparator();
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon4(), "&Copy", Keys.Control | Keys.C, "ActiveItem.Copy");

			// Browser.DerivedType
			commandBar = manager.CommandBars.AddContextMenu("Browser.DerivedType");
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon17(), "&Back", Keys.Alt | Keys.Left, "AssemblyBrowser.GoBack");
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon18(), "&Forward", Keys.Alt | Keys.Right, "AssemblyBrowser.GoForward");
			commandBar.Items.AddSeparator();
			AddCommandButton((ICommandBar) commandBar, CommandBarImages.GetIcon4(), "&Copy", Keys.Control | Keys.C, "ActiveItem.Copy");
		}

		/// <summary>
		/// The Synchronized accessors lock on the instance while combining or removing delegates,
		/// so concurrent subscribe and unsubscribe calls cannot drop each other's handlers.
		/// </summary>
		public event EventHandler<AssemblyTreeViewActiveItemChangedEventArgs> ActiveItemChanged {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {
				activeItemChanged += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {
				activeItemChanged -= value;
			}
		}
		
		/// <summary>
		/// Handles only the three AssemblyBrowser.* names and silently ignores any other, leaving
		/// those to other router targets. The CopyCodeIdentifier command has no button in these
		/// menus, but it can still be invoked through the router.
		/// </summary>
		public void Execute(string commandName) {
			switch (commandName) {
				case "AssemblyBrowser.GoBack":
					GoBack();
					break;
				case "AssemblyBrowser.GoForward":
					GoForward();
					break;
				case "AssemblyBrowser.CopyCodeIdentifier":
					CopyCodeIdentifier(true);
					break;
			}
		}
		
		/// <summary>
		/// Every button shares one click handler, and the command name in value is all that
		/// separates them when they are clicked.
		/// </summary>
		private void AddCommandButton(ICommandBar commandBar, Image icon, string text, Keys shortcut, string value) {
			ICommandBarButton button = commandBar.Items.AddButton(text, icon, new EventHandler(CommandButton_Click), shortcut);
			button.Value = value;
		}

		/// <summary>
		/// The sender must be one of the buttons made by AddCommandButton. A button with no Value
		/// does nothing. Otherwise the router is looked up again on each click and given the stored
		/// name.
		/// </summary>
		private void CommandButton_Click(object sender, EventArgs e) {
			ICommandBarButton button = (ICommandBarButton) sender;
			if (button.Value != null) {
				ICommandRouter commandRouter = (ICommandRouter) ServiceProvider.GetService(typeof(ICommandRouter));
				string command = (string) button.Value;
				commandRouter.Execute(command);
			}
		}

		public void SetConfiguration(IConfiguration configuration) {
			this.configuration = configuration;
		}

		/// <summary>
		/// Reuses CopyCodeIdentifier with copying switched off, so the enabled check and the real
		/// copy always agree on which item kinds are accepted.
		/// </summary>
		private bool CanCopyCodeIdentifier() {
			return CopyCodeIdentifier(false);
		}
		
		/// <summary>
		/// Returns true exactly when the active item is one of the eight listed code-model kinds,
		/// and copies its CodeIdentifier text only when copyToClipboard is set. For example, with
		/// an active field declaration and true, the identifier goes to the clipboard and the
		/// method returns true. A null active item, or one of any other type, fails every `is`
		/// test, returns false and copies nothing.
		/// </summary>
		private bool CopyCodeIdentifier(bool copyToClipboard) {
			object activeItem = ActiveItem;
			if ((activeItem is Reflector.CodeModel.IAssembly) ||
				(activeItem is Reflector.CodeModel.IModule) ||
				(activeItem is Reflector.CodeModel.ITypeDeclaration) ||
				(activeItem is Reflector.CodeModel.IFieldDeclaration) ||
				(activeItem is Reflector.CodeModel.IMethodDeclaration) ||
				(activeItem is Reflector.CodeModel.IPropertyDeclaration) ||
				(activeItem is Reflector.CodeModel.IEventDeclaration) ||
				(activeItem is Reflector.CodeModel.IResource))
			{
				CodeIdentifier identifier = new CodeIdentifier(activeItem);

				if (copyToClipboard) {
					try {
						// The true argument asks Windows to keep the data on the clipboard after
						// the application exits.
						System.Windows.Forms.Clipboard.SetDataObject(identifier.Identifier, true);
					}
					catch (SystemException exception) {
						MessageBox.Show(null, exception.Message, StringTable.GetString("ApplicationName"), MessageBoxButtons.OK, MessageBoxIcon.Error);
					}
				}

				return true;
			}

			return false;
		}

		/// <summary>
		/// Reads the static Control.ModifierKeys at call time. Only Control on its own counts:
		/// Ctrl+Shift or Ctrl+Alt match none of the cases and give false, so they are not treated
		/// as new-tab requests.
		/// </summary>
		private static bool IsNewTabModifierPressed() {
			switch (ModifierKeys) {
				case Keys.ControlKey:
				case Keys.Control:
				case Keys.Control | Keys.ControlKey:
					return true;
			}

			return false;
		}

		/// <summary>
		/// Picks the flat or nested layout from the "FlattenNamespaces" setting, compared exactly
		/// with "true", so any other string gives the nested tree. Application.DoEvents then runs
		/// pending window messages, such as painting the rebuilt tree, before UpdateHistory is
		/// called.
		/// </summary>
		public void RefreshAssemblyList() {
			if (configuration.GetProperty("FlattenNamespaces") == "true") {
				UpdateAssemblyListFlat();
			}
			else {
				UpdateAssemblyListTree();
			}
			Application.DoEvents();
			UpdateHistory();
		}

		/// <summary>
		/// A null bar is ignored. Items without a string Value are left as they are. Each command
		/// item is enabled exactly when the router reports its command as available at this moment,
		/// so this must run again whenever the active item changes.
		/// </summary>
		private void UpdateCommandBarStatus(ICommandBar commandBar) {
			if (commandBar != null) {
				ICommandRouter commandRouter = (ICommandRouter) ServiceProvider.GetService(typeof(ICommandRouter));

				foreach (ICommandBarItem item in commandBar.Items) {
					if ((item.Value != null) && (item.Value is string)) {
						string command = (string) item.Value;
						item.Enabled = commandRouter.QueryStatus(command);
					}
				}
			}
		}

		/// <summary>
		/// The getter passes straight through to the base class. The setter keeps three things in
		/// step: which view is a router target, the enabled state of the menu's buttons, and which
		/// menu is attached.
		/// </summary>
		public override Reflector.Application.Browser.AssemblyBrowserItem ActiveView {
			get {
				return base.ActiveView;
			}
			set {
				ICommandBarManager manager = (ICommandBarManager) ServiceProvider.GetService(typeof(ICommandBarManager));
				ICommandRouter commandRouter = (ICommandRouter) ServiceProvider.GetService(typeof(ICommandRouter));

				// The outgoing view is removed from the router before the base setter replaces it,
				// so at most one view is ever registered from here and commands cannot reach a
				// view that is no longer active.
				if (ActiveView != null) {
					commandRouter.RemoveTarget(ActiveView);
				}
				base.ActiveView = value;
				if (ActiveView != null) {
					commandRouter.AddTarget(ActiveView);
				}

				// With no active view the plain Back/Forward menu is used; otherwise the view
				// names its own menu. Button status is refreshed before the menu is attached, so
				// it opens with the right items enabled.
				string name = (ActiveView == null) ? "Browser.Default" : ActiveView.CommandBar;
				
				ICommandBar commandBar = manager.CommandBars[name];
				UpdateCommandBarStatus((ICommandBar) commandBar);
				ContextMenu = (ContextMenu) commandBar;
			}
		}

		/// <summary>
		/// Raises ActiveItemChanged before the base handling, and only when there is an active
		/// view. The new-tab flag is true when Control alone is held or when the change happens
		/// during a middle click, while m_IsOpenInNewTabRequest is set in OnMouseDown. The delegate
		/// is copied to a local so an unsubscribe between the null check and the call cannot cause
		/// a null call.
		/// </summary>
		protected override void OnActiveItemChanged(EventArgs e) {
			Reflector.Application.Browser.AssemblyBrowserItem newActiveView = ActiveView;
			if (newActiveView != null) {
				EventHandler<AssemblyTreeViewActiveItemChangedEventArgs> eventHandler = activeItemChanged;
				if (eventHandler != null) {
					eventHandler(this, new AssemblyTreeViewActiveItemChangedEventArgs(newActiveView, IsNewTabModifierPressed() || m_IsOpenInNewTabRequest));
				}
			}

			base.OnActiveItemChanged(e);
		}

		/// <summary>
		/// Ctrl+Alt+D expands every node from the selection onward by walking NextVisibleNode.
		/// Expanding a node makes its children visible, so the walk descends into them and goes on
		/// to the end of the tree, selecting each node it passes. DoEvents keeps the window
		/// painting during this possibly long loop, and the last node reached stays selected
		/// because null is never assigned.
		/// </summary>
		protected override void OnKeyDown(KeyEventArgs ev) {
			if (ev.KeyData == (Keys.Alt | Keys.Control | Keys.D)) {
				TreeNode node = SelectedNode;

				while (node != null) {
					node.Expand();
					node = node.NextVisibleNode;
					if (node != null) {
						SelectedNode = node;
					}
					Application.DoEvents();
				}

				ev.Handled = true;
			}
			
			// Ctrl+Alt+C copies the identifier without setting Handled, so the key still reaches
			// the base handler as an ordinary key.
			if (ev.KeyData == (Keys.Alt | Keys.Control | Keys.C)) {
				CopyCodeIdentifier(true);
			}
			
			// Ctrl+Alt+G toggles the tree's connector lines.
			if (ev.KeyData == (Keys.Alt | Keys.Control | Keys.G)) {
				ShowLines = !ShowLines;
				ev.Handled = true;
			}
						
			// Ctrl+Alt+S saves the active assembly beside its original file, with an underscore
			// appended to the location. For example, "Foo.dll" is written as "Foo.dll_". If the
			// active item is not an assembly, nothing happens.
			if (ev.KeyData == (Keys.Alt | Keys.Control | Keys.S)) {
				Reflector.CodeModel.IAssembly assembly = ActiveItem as Reflector.CodeModel.IAssembly;
				if (assembly != null) {
					Reflector.CodeModel.IAssemblyManager manager = (Reflector.CodeModel.IAssemblyManager) ServiceProvider.GetService(typeof(Reflector.CodeModel.IAssemblyManager));
					manager.SaveFile(assembly, assembly.Location + "_");
				}
			}
			
			// The base handler runs for every key, including those marked handled above.
			base.OnKeyDown(ev);
		}

		/// <summary>
		/// The base class runs first. A left, right or middle press then selects the node under the
		/// pointer, so a right-click selects the node before its context menu appears.
		/// </summary>
		protected override void OnMouseDown(MouseEventArgs ev) {
			base.OnMouseDown(ev);

			switch (ev.Button) {
				case MouseButtons.Left:
				case MouseButtons.Right:
				case MouseButtons.Middle:
					// The cast requires every node in this tree to be an AssemblyBrowserItem.
					// GetNodeAt returns null over empty space, and the null check below covers
					// that.
					Reflector.Application.Browser.AssemblyBrowserItem item = (Reflector.Application.Browser.AssemblyBrowserItem) GetNodeAt(ev.X, ev.Y);
					
					if (item != null) {

						// The flag is set only around the SelectedNode assignment, so an
						// active-item change raised during that assignment reports a new-tab
						// request. It is cleared right afterward, so later keyboard selections are
						// unaffected.
						if (ev.Button == MouseButtons.Middle) {
							m_IsOpenInNewTabRequest = true;
						}
						
						SelectedNode = item;

						// Only a double left-click on a leaf activates it; on a node with
						// children, the TreeView's own expand and collapse handles the
						// double-click.
						if ((ev.Button == MouseButtons.Left) && (ev.Clicks == 2) && (item.Nodes.Count == 0)) {
							item.Activate();
						}
						
						m_IsOpenInNewTabRequest = false;
					}
					break;
			}
		}

		/// <summary>
		/// Enter toggles the selected item, Space activates it, and Delete or Backspace closes it
		/// only if it is an assembly node; any other node falls through to base handling. Returning
		/// true marks the key as consumed.
		/// </summary>
		protected override bool ProcessDialogKey(Keys keyData) {
			if (keyData == Keys.Return) {
				Reflector.Application.Browser.AssemblyBrowserItem item = SelectedNode as Reflector.Application.Browser.AssemblyBrowserItem;
				if (item != null) {
					item.Toggle();
					return true;
				}
			}

			if (keyData == Keys.Space) {
				Reflector.Application.Browser.AssemblyBrowserItem item = SelectedNode as Reflector.Application.Browser.AssemblyBrowserItem;
				if (item != null) {
					item.Activate();
					return true;
				}
			}

			if ((keyData == Keys.Delete) || (keyData == Keys.Back)) {
				Reflector.Application.Browser.AssemblyItem assemblyItem = SelectedNode as Reflector.Application.Browser.AssemblyItem;
				if (assemblyItem != null) {
					assemblyItem.Close();
					return true;
				}
			}
			
			// Ctrl+D shows the disassembler window with the first registered language selected. It
			// expects that window to exist, to hold a DisassemblerPanel and to have at least one
			// language.
			if (keyData == (Keys.Control | Keys.D)) {
				ILanguageManager languages = (ILanguageManager) ServiceProvider.GetService(typeof(ILanguageManager));
				IWindowManager windows = (IWindowManager) ServiceProvider.GetService(typeof(IWindowManager));
				IWindow window = windows.Windows["DisassemblerWindow"];
				DisassemblerPanel control = (DisassemblerPanel) window.Content;
				control.ActiveLanguage = languages.Languages[0];
				window.Visible = true;
				return true;
			}
			
			// Ctrl+Left and Ctrl+Right return false without calling the base, so they are never
			// passed up to the parent as dialog keys and stay with normal key handling.
			if ((keyData == (Keys.Control | Keys.Left)) || (keyData == (Keys.Control | Keys.Right))) {
				return false;
			}

			return base.ProcessDialogKey(keyData);
		}

		/// <summary>
		/// Mirrors Execute: it reports availability for the same three names and returns false for
		/// any other name, leaving those to other router targets.
		/// </summary>
		public bool QueryStatus(string commandName) {
			switch (commandName) {
				case "AssemblyBrowser.GoBack":
					return CanGoBack;
				case "AssemblyBrowser.GoForward":
					return CanGoForward;
				case "AssemblyBrowser.CopyCodeIdentifier":
					return CanCopyCodeIdentifier();
			}

			return false;
		}
	}
}
