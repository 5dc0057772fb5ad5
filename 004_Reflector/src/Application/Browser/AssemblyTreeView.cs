/*
 * Shows the loaded assemblies in a WinForms tree in one of two layouts and moves the selection to
 * whatever code-model object is asked for. UpdateAssemblyListTree gives one root node per
 * assembly. UpdateAssemblyListFlat merges the visible types of all assemblies into shared root
 * namespace nodes and records in flatAssemblies which assemblies have been merged. SetActiveItem
 * resolves a reference, walks the tree through the Find helpers and selects the node it finds.
 * Selecting a node updates ActiveView, which raises ActiveItemChanged. Back and forward navigation
 * goes to a history service taken from the service provider.
 */
namespace Reflector.Application.Browser
{
	using System;
	using Reflector;
	using Reflector.Common;
	using Reflector.CodeModel;
	using Reflector.Application;
	using Reflector.Browser;
	using System.Windows.Forms;
	using Reflector.NS013;
	using Reflector.Collections;
	using System.Collections;
	using System.Globalization;

	public class AssemblyTreeView : TreeView
	{
		/// <summary>
		/// Node whose Value ActiveItem returns; it changes only through the ActiveView setter so
		/// that every change raises ActiveItemChanged.
		/// </summary>
		private AssemblyBrowserItem activeView;

		private IServiceProvider serviceProvider;

		/// <summary>
		/// True only while SetActiveItem runs with openInNewTab set, so selection handlers fired
		/// from inside that call can read the request.
		/// </summary>
		protected bool m_IsOpenInNewTabRequest;

		public event EventHandler ActiveItemChanged;

		/// <summary>
		/// Assemblies whose types are already merged into the root namespace nodes in flat layout;
		/// UpdateAssemblyListTree empties it.
		/// </summary>
		private ArrayList flatAssemblies;

		public AssemblyTreeView(IServiceProvider serviceProvider) : base()
		{
			// Created before the null check, so the list exists even if construction fails.
			flatAssemblies = new ArrayList();
			if (serviceProvider == null)
			{
				throw new ArgumentNullException("serviceProvider");
			}
			this.serviceProvider = serviceProvider;
			this.AllowDrop = true;
			base.HotTracking = true;
			base.HideSelection = false;
			base.ShowLines = false;
			base.ImageList = BrowserImages.CreateImageList();
			activeView = null;
		}

		public void GoBack()
		{
			XTrace.WriteLog(295);
			// The history service is optional; without one, GoBack does nothing.
			Reflector.Application.UserInterface.History.IHistory<Reflector.Application.UserInterface.CustomControls.ITabModel> history = GetHistory();
			if (history != null)
			{
				history.Back();
			}
		}

		public void GoForward()
		{
			XTrace.WriteLog(296);
			Reflector.Application.UserInterface.History.IHistory<Reflector.Application.UserInterface.CustomControls.ITabModel> history = GetHistory();
			if (history != null)
			{
				history.Forward();
			}
		}

		private void SelectNode(TreeNode node)
		{
			SelectedNode = node;
			// Setting SelectedNode raises AfterSelect, which updates ActiveView and raises
			// ActiveItemChanged before focus moves.
			this.Focus();
		}

		private AssemblyItem FindAssemblyItem(IAssembly assembly)
		{
			// Checks only root nodes, and == on the interface compares references, so only the
			// same assembly object matches. In flat layout no root is an AssemblyItem, so this
			// returns null.
			for (int i = 0; i < base.Nodes.Count; i++)
			{
				AssemblyItem item = base.Nodes[i] as AssemblyItem;
				if ((item != null) && (assembly == item.Assembly))
				{
					return item;
				}
			}
			return null;
		}

		private ModuleGroupNode FindModuleNode(IModule module)
		{
			AssemblyItem assemblyItem = FindAssemblyItem(module.Assembly);
			if (assemblyItem != null)
			{
				return assemblyItem.FindModuleNode(module);
			}
			return null;
		}

		/// <summary>
		/// Matches root namespace nodes by exact name; these exist only in flat layout.
		/// </summary>
		private NamespaceItem FindNamespaceItem(string namespaceName)
		{
			for (int i = 0; i < base.Nodes.Count; i++)
			{
				NamespaceItem item = base.Nodes[i] as NamespaceItem;
				if ((item != null) && (namespaceName == item.Namespace.Name))
				{
					return item;
				}
			}
			return null;
		}

		/// <summary>
		/// Walks up the owner chain: a nested type is found inside its owner's node, found
		/// recursively. A top-level type is looked up first in a root namespace node (flat layout)
		/// and then in its module's namespace node (tree layout).
		/// </summary>
		private TypeDeclarationItem FindTypeItem(ITypeDeclaration typeDeclaration)
		{
			ITypeReference ownerType = typeDeclaration.Owner as ITypeReference;
			TypeDeclarationItem ownerItem;
			if (ownerType != null)
			{
				ownerItem = FindTypeItem(ownerType.Resolve());
				if (ownerItem == null)
				{
					return null;
				}
				return ownerItem.FindTypeItem(typeDeclaration);
			}
			NamespaceItem namespaceItem = FindNamespaceItem(typeDeclaration.Namespace);
			if (namespaceItem != null)
			{
				return namespaceItem.FindTypeItem(typeDeclaration);
			}
			IModule module = typeDeclaration.Owner as IModule;
			if (module != null)
			{
				ModuleGroupNode moduleNode = FindModuleNode(module);
				if (moduleNode != null)
				{
					NamespaceItem moduleNamespaceItem = moduleNode.FindNamespaceItem(typeDeclaration.Namespace);
					if (moduleNamespaceItem != null)
					{
						return moduleNamespaceItem.FindTypeItem(typeDeclaration);
					}
				}
			}
			return null;
		}

		private ResourceBrowserItem FindResourceNode(IResource resource)
		{
			AssemblyItem assemblyItem = FindAssemblyItem(resource.Module.Assembly);
			if (assemblyItem != null)
			{
				ResourceBrowserItem resourceItem = assemblyItem.FindResourceNode(resource);
				if (resourceItem != null)
				{
					return resourceItem;
				}
			}
			return null;
		}

		private Reflector.Application.UserInterface.History.IHistory<Reflector.Application.UserInterface.CustomControls.ITabModel> GetHistory()
		{
			return serviceProvider.GetService(typeof(Reflector.Application.UserInterface.History.IHistory<Reflector.Application.UserInterface.CustomControls.ITabModel>)) as Reflector.Application.UserInterface.History.IHistory<Reflector.Application.UserInterface.CustomControls.ITabModel>;
		}

		/// <summary>
		/// Copies the delegate to a local so that a handler removed on another thread between the
		/// check and the call causes no null call.
		/// </summary>
		protected virtual void OnActiveItemChanged(EventArgs e)
		{
			EventHandler handler = ActiveItemChanged;
			if (handler != null)
			{
				handler(this, e);
			}
		}

		protected override void OnAfterCollapse(TreeViewEventArgs e)
		{
			base.OnAfterCollapse(e);
			// Redraw is suspended while the node changes its children; finally restores it even if
			// the node throws. The cast assumes every node is an AssemblyBrowserItem.
			BeginUpdate();
			try
			{
				((AssemblyBrowserItem) e.Node).PerformCollapseItem();
			}
			finally
			{
				EndUpdate();
			}
		}

		protected override void OnAfterSelect(TreeViewEventArgs e)
		{
			base.OnAfterSelect(e);
			AssemblyBrowserItem item = (AssemblyBrowserItem) e.Node;
			// Goes through the property setter so ActiveItemChanged fires for each selection.
			ActiveView = item;
		}

		protected override void OnBeforeExpand(TreeViewCancelEventArgs e)
		{
			base.OnBeforeExpand(e);
			BeginUpdate();
			try
			{
				((AssemblyBrowserItem) e.Node).PerformExpandItem();
			}
			finally
			{
				EndUpdate();
			}
		}

		public void SetActiveItem(object activeItem, bool openInNewTab)
		{
			// The flag is saved and restored in finally, including on the early returns, so nested
			// calls leave the outer value intact.
			bool previousOpenInNewTab = m_IsOpenInNewTabRequest;
			m_IsOpenInNewTabRequest = openInNewTab;
			try
			{
				// Each kind of object is tried in turn. A successful match selects its node and
				// returns. A failed match shows a message and then falls through to the later
				// kinds.
				IAssemblyReference assemblyReference = activeItem as IAssemblyReference;
				if (assemblyReference != null)
				{
					IAssembly assembly = assemblyReference.Resolve();
					if (assembly != null)
					{
						AssemblyItem assemblyItem = FindAssemblyItem(assembly);
						if (assemblyItem != null)
						{
							SelectNode(assemblyItem);
							return;
						}
					}
					MessageBox.Show("The assembly may be hidden due to your flatten namespaces setting.", StringTable.GetString("ApplicationName"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				}
				ITypeReference typeReference = activeItem as ITypeReference;
				if (typeReference != null)
				{
					// A generic instance is swapped for its GenericType before resolving, so the
					// lookup targets the declaration node that the tree holds.
					if (typeReference.GenericType != null)
					{
						typeReference = typeReference.GenericType;
					}
					ITypeDeclaration typeDeclaration = typeReference.Resolve();
					if (typeDeclaration != null)
					{
						TypeDeclarationItem typeItem = FindTypeItem(typeDeclaration);
						if (typeItem != null)
						{
							SelectNode(typeItem);
							return;
						}
					}
					MessageBox.Show(string.Format(CultureInfo.InvariantCulture, "The type '{0}' is not loaded or may be hidden due to your visibility settings.", NameFormatter.GetName(typeReference)), StringTable.GetString("ApplicationName"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				}
				IMemberReference memberReference = activeItem as IMemberReference;
				if (memberReference != null)
				{
					// At most one of the four member casts below normally applies; each one swaps
					// a generic instance for its definition before resolving.
					IMemberDeclaration memberDeclaration = null;
					IMethodReference methodReference = memberReference as IMethodReference;
					if (methodReference != null)
					{
						if (methodReference.GenericMethod != null)
						{
							methodReference = methodReference.GenericMethod;
						}
						memberDeclaration = methodReference.Resolve();
					}
					IFieldReference fieldReference = memberReference as IFieldReference;
					if (fieldReference != null)
					{
						if (fieldReference.GenericField != null)
						{
							fieldReference = fieldReference.GenericField;
						}
						memberDeclaration = fieldReference.Resolve();
					}
					IPropertyReference propertyReference = memberReference as IPropertyReference;
					if (propertyReference != null)
					{
						if (propertyReference.GenericProperty != null)
						{
							propertyReference = propertyReference.GenericProperty;
						}
						memberDeclaration = propertyReference.Resolve();
					}
					IEventReference eventReference = memberReference as IEventReference;
					if (eventReference != null)
					{
						if (eventReference.GenericEvent != null)
						{
							eventReference = eventReference.GenericEvent;
						}
						memberDeclaration = eventReference.Resolve();
					}
					if (memberDeclaration != null)
					{
						// The member node is found under its declaring type's node, so the
						// declaring type is resolved and located first.
						ITypeDeclaration declaringType = (memberDeclaration.DeclaringType as ITypeReference).Resolve();
						TypeDeclarationItem declaringTypeItem = FindTypeItem(declaringType);
						if (declaringTypeItem != null)
						{
							MemberBrowserItem memberItem = declaringTypeItem.FindMemberItem(memberDeclaration);
							if (memberItem != null)
							{
								SelectNode(memberItem);
								return;
							}
						}
					}
					MessageBox.Show("The member is not loaded or may be hidden due to your visibility settings.", StringTable.GetString("ApplicationName"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				}
				IResource resource = activeItem as IResource;
				if (resource != null)
				{
					ResourceBrowserItem resourceItem = FindResourceNode(resource);
					if (resourceItem != null)
					{
						SelectNode(resourceItem);
						return;
					}
					MessageBox.Show("The resource is not loaded or may be hidden due to your visibility settings.", StringTable.GetString("ApplicationName"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				}
				IModule module = activeItem as IModule;
				if (module != null)
				{
					// A module with no assembly is ignored without a message.
					if (module.Assembly != null)
					{
						AssemblyItem moduleAssemblyItem = FindAssemblyItem(module.Assembly);
						if (moduleAssemblyItem != null)
						{
							ModuleGroupNode moduleNode = moduleAssemblyItem.FindModuleNode(module);
							if (moduleNode != null)
							{
								SelectNode(moduleNode);
								return;
							}
						}
						MessageBox.Show("The module is not loaded.", StringTable.GetString("ApplicationName"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
					}
				}
			}
			finally
			{
				m_IsOpenInNewTabRequest = previousOpenInNewTab;
			}
		}

		public void UpdateAssemblyListFlat()
		{
			IAssemblyManager assemblyManager = (IAssemblyManager) serviceProvider.GetService(typeof(IAssemblyManager));
			IVisibilityConfiguration visibility = (IVisibilityConfiguration) serviceProvider.GetService(typeof(IVisibilityConfiguration));
			// Walks backwards so that RemoveAt(i) does not shift entries that are still to be
			// checked.
			for (int i = flatAssemblies.Count - 1; i >= 0; i--)
			{
				IAssembly shownAssembly = (IAssembly) flatAssemblies[i];
				bool removed = true;
				foreach (IAssembly loadedAssembly in assemblyManager.Assemblies)
				{
					if (shownAssembly == loadedAssembly)
					{
						removed = false;
					}
				}
				if (removed)
				{
					// Collects every type of the removed assembly, without the visibility filter,
					// and groups them by namespace name. Each group is then subtracted from the
					// matching root node.
					TypeDeclarationGroups removedGroups = new TypeDeclarationGroups();
					// Enumerated by hand; the enumerator is disposed in finally if it implements
					// IDisposable, as a foreach would do.
					System.Collections.IEnumerator moduleEnumerator = shownAssembly.Modules.GetEnumerator();
					try
					{
						while (moduleEnumerator.MoveNext())
						{
							IModule module = (IModule)moduleEnumerator.Current;
							foreach (ITypeDeclaration typeDeclaration in module.Types)
							{
								removedGroups.AddTypeDeclaration(typeDeclaration);
							}
						}
					}
					finally
					{
						System.IDisposable disposable = moduleEnumerator as System.IDisposable;
						if (disposable != null)
						{
							disposable.Dispose();
						}
					}
					BeginUpdate();
					for (int nodeIndex = base.Nodes.Count - 1; nodeIndex >= 0; nodeIndex--)
					{
						NamespaceItem namespaceItem = base.Nodes[nodeIndex] as NamespaceItem;
						if (namespaceItem != null)
						{
							INamespace removedNamespace = removedGroups[namespaceItem.Namespace.Name];
							if (removedNamespace != null)
							{
								foreach (ITypeDeclaration removedType in removedNamespace.Types)
								{
									namespaceItem.Namespace.Types.Remove(removedType);
								}
								// A namespace left without types loses its node. Otherwise the
								// node is collapsed and re-prepared so its children are rebuilt
								// from the reduced type list.
								if (namespaceItem.Namespace.Types.Count == 0)
								{
									namespaceItem.Remove();
								}
								else
								{
									namespaceItem.Collapse();
									namespaceItem.PerformPrepareItem();
								}
							}
						}
					}
					EndUpdate();
					// When the last node is gone the active view is cleared, which also raises
					// ActiveItemChanged.
					if (base.Nodes.Count == 0)
					{
						ActiveView = null;
					}
					flatAssemblies.RemoveAt(i);
				}
			}
			// Merges each assembly not yet in flatAssemblies; only types that
			// NameFormatter.IsVisible accepts under the current visibility settings are added.
			for (int i = 0; i < assemblyManager.Assemblies.Count; i++)
			{
				IAssembly assembly = assemblyManager.Assemblies[i];
				bool added = true;
				foreach (IAssembly shownAssembly in flatAssemblies)
				{
					if (assembly == shownAssembly)
					{
						added = false;
					}
				}
				if (added)
				{
					TypeDeclarationGroups addedGroups = new TypeDeclarationGroups();
					System.Collections.IEnumerator moduleEnumerator = assembly.Modules.GetEnumerator();
					try
					{
						while (moduleEnumerator.MoveNext())
						{
							IModule module = (IModule)moduleEnumerator.Current;
							foreach (ITypeDeclaration typeDeclaration in module.Types)
							{
								if (NameFormatter.IsVisible(typeDeclaration, visibility))
								{
									addedGroups.AddTypeDeclaration(typeDeclaration);
								}
							}
						}
					}
					finally
					{
						System.IDisposable disposable = moduleEnumerator as System.IDisposable;
						if (disposable != null)
						{
							disposable.Dispose();
						}
					}
					try
					{
						BeginUpdate();
						foreach (INamespace addedNamespace in addedGroups)
						{
							// A namespace already shown from another assembly only gets the new
							// types added. A new namespace gets a fresh node inserted in sorted
							// order.
							NamespaceItem namespaceItem = FindNamespaceItem(addedNamespace.Name);
							if (namespaceItem == null)
							{
								namespaceItem = new NamespaceItem();
								namespaceItem.Namespace = addedNamespace;
								int insertIndex = 0;
								// Linear scan for the first root whose text does not compare below
								// the new text. Example: roots "A", "C" and new "B": "A" compares
								// lower, so the index goes to 1; "C" does not, so "B" lands at
								// index 1.
								while ((insertIndex < base.Nodes.Count) && (base.Nodes[insertIndex].Text.CompareTo(namespaceItem.Text) < 0))
								{
									insertIndex++;
								}
								base.Nodes.Insert(insertIndex, namespaceItem);
								if ((SelectedNode == null) | (base.Nodes.Count == 0))
								{
									SelectedNode = namespaceItem;
								}
								namespaceItem.Collapse();
								namespaceItem.PerformPrepareItem();
							}
							else
							{
								namespaceItem.AddTypes(addedNamespace.Types);
							}
						}
					}
					finally
					{
						EndUpdate();
					}
					// Recorded only after its nodes exist, so the next call treats it as already
					// merged.
					flatAssemblies.Add(assembly);
				}
			}
		}

		public void UpdateAssemblyListTree()
		{
			// Clearing flatAssemblies means a later switch back to flat layout merges every
			// assembly again.
			flatAssemblies.Clear();
			IAssemblyManager assemblyManager = (IAssemblyManager) serviceProvider.GetService(typeof(IAssemblyManager));
			try
			{
				BeginUpdate();
				// Backwards so that Remove() does not shift roots that are still to be checked.
				// Nodes.Clear and the nulled Assembly detach the removed item's contents.
				for (int i = base.Nodes.Count - 1; i >= 0; i--)
				{
					AssemblyItem assemblyItem = base.Nodes[i] as AssemblyItem;
					if (assemblyItem != null)
					{
						bool removed = true;
						foreach (IAssembly loadedAssembly in assemblyManager.Assemblies)
						{
							if (loadedAssembly == assemblyItem.Assembly)
							{
								removed = false;
							}
						}
						if (removed)
						{
							assemblyItem.Nodes.Clear();
							assemblyItem.Remove();
							assemblyItem.Assembly = null;
							if (base.Nodes.Count == 0)
							{
								ActiveView = null;
							}
						}
					}
				}
				// Aligns roots with the manager's order by inserting any missing assembly before
				// the mismatched node. Example: manager [A, B, C], roots [A, C]. At i=1 root C
				// differs from B, so B is inserted at 1, giving [A, B, C]. At i=2 C matches. Past
				// the end of the roots, new items are appended.
				for (int i = 0; i < assemblyManager.Assemblies.Count; i++)
				{
					IAssembly assembly = assemblyManager.Assemblies[i];
					if (i < base.Nodes.Count)
					{
						AssemblyItem existingItem = base.Nodes[i] as AssemblyItem;
						// A root at index i that is not an AssemblyItem is left alone, and that
						// assembly gets no node on this pass.
						if ((existingItem != null) && (assembly != existingItem.Assembly))
						{
							AssemblyItem insertedItem = new AssemblyItem();
							insertedItem.Assembly = assembly;
							base.Nodes.Insert(i, insertedItem);
							if (SelectedNode == null)
							{
								SelectedNode = existingItem;
							}
						}
						continue;
					}
					AssemblyItem newItem = new AssemblyItem();
					newItem.Assembly = assembly;
					base.Nodes.Add(newItem);
					if (SelectedNode == null)
					{
						SelectedNode = newItem;
					}
				}
			}
			finally
			{
				EndUpdate();
			}
		}

		public void UpdateHistory()
		{
		}

		protected override void WndProc(ref Message message)
		{
			// Messages with code 20 are swallowed here and never reach the base TreeView; all
			// others pass through.
			if (message.Msg != 20)
			{
				base.WndProc(ref message);
			}
		}

		public object ActiveItem
		{
			get
			{
				// Null when no node is active; otherwise the object the active node stands for.
				if (ActiveView != null)
				{
					return ActiveView.Value;
				}
				return null;
			}
			set
			{
				SetActiveItem(value, false);
			}
		}

		public virtual AssemblyBrowserItem ActiveView
		{
			get
			{
				return activeView;
			}
			// Raises ActiveItemChanged on every assignment, even when the value is unchanged.
			set
			{
				activeView = value;
				OnActiveItemChanged(EventArgs.Empty);
			}
		}

		public bool CanGoBack
		{
			get
			{
				Reflector.Application.UserInterface.History.IHistory<Reflector.Application.UserInterface.CustomControls.ITabModel> history = GetHistory();
				// False when no history service is registered.
				return ((history != null) && history.CanGoBack);
			}
		}

		public bool CanGoForward
		{
			get
			{
				Reflector.Application.UserInterface.History.IHistory<Reflector.Application.UserInterface.CustomControls.ITabModel> history = GetHistory();
				return ((history != null) && history.CanGoForward);
			}
		}

		public IServiceProvider ServiceProvider
		{
			get
			{
				return serviceProvider;
			}
		}
	}
}
