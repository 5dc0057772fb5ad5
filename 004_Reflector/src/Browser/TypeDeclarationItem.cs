/*
 * Tree node for a type declaration stored in the inherited Value. SetTypeDeclaration sets the
 * label, icon and color and prepares the node. Expanding it calls AddChildItems, which adds a
 * base-types node, a derived-types node, then nested types, methods, properties, events and fields
 * taken from NameFormatter and filtered by the visibility service. When inherited members are
 * shown, each member list also walks the base-type chain and is sorted by node text. Execute and
 * QueryStatus dispatch and enable the item's commands, and FindTypeItem and FindMemberItem expand
 * the node to search its direct children.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Drawing;
using System.Windows.Forms;

using Reflector.CodeModel;

using Reflector.NS013;
using Reflector.Application.Browser;

using Reflector.Common;

namespace Reflector.Browser
{
    internal class TypeDeclarationItem : AssemblyBrowserItem
    {
		/// <summary>
		/// Flipped by ToggleInheritedMembers; on expand it adds inherited members only when the
		/// configuration does not already request them.
		/// </summary>
		private bool showInheritedMembers;
		/// <summary>
		/// Activating the node opens the disassembler view.
		/// </summary>
		public override void Activate()
		{
			ShowDisassembler();
		}

		private void Copy()
		{
			XTrace.WriteLog(302);
			CopyToClipboard(NameFormatter.GetDisplayName(GetTypeDeclaration()));
		}

		/// <summary>
		/// Each handled command returns at once; any other command falls through to the base item.
		/// </summary>
		public override void Execute(String command)
		{
            switch (command)
            {
                case "ActiveItem.Copy":
                    this.Copy();
                    return;

                case "ActiveItem.GoToBaseType":
                    this.GoToBaseType();
                    return;

                case "ActiveItem.ToggleInheritedMembers":
                    this.ToggleInheritedMembers();
                    return;

                case "ActiveItem.ShowDocumentation":
                    this.ShowDocumentation();
                    return;

                case "ActiveItem.ShowDisassembler":
                    this.ShowDisassembler();
                    return;

                case "ActiveItem.ToggleBookmark":
                    this.ToggleBookmark();
                    return;

                case "ActiveItem.SearchMsdn":
                    new MsdnHelpCommand(this.GetTypeDeclaration()).OpenHelp();
                    return;

                case "ActiveItem.SearchBing":
                    new BingSearchCommand(this.GetTypeDeclaration()).Search();
                    return;

                case "ActiveItem.ShowAnalyzer":
                    this.ShowAnalyzer();
                    return;
            }
            base.Execute(command);
		}

		/// <summary>
		/// Expands first so that child items exist, then returns the first direct child whose
		/// declaration Equals the argument, or null; types nested more deeply are not searched.
		/// </summary>
		internal TypeDeclarationItem FindTypeItem(ITypeDeclaration typeDeclaration)
		{
			PerformExpandItem();
			foreach (AssemblyBrowserItem item in Nodes)
			{
				TypeDeclarationItem typeItem = item as TypeDeclarationItem;
				if ((typeItem != null) && typeDeclaration.Equals(typeItem.GetTypeDeclaration()))
				{
					return typeItem;
				}
			}
			return null;
		}

		public ITypeDeclaration GetTypeDeclaration()
		{
			return (ITypeDeclaration) Value;
		}

		/// <summary>
		/// The foreground color is built from the ARGB integer returned by the resolver.
		/// </summary>
		public void SetTypeDeclaration(ITypeDeclaration typeDeclaration)
		{
			Value = typeDeclaration;
			Text = NameFormatter.GetDisplayName(typeDeclaration);
			ImageIndex = SelectedImageIndex = ImageIndexResolver.GetTypeImageIndex(typeDeclaration);
			ForeColor = Color.FromArgb(ImageIndexResolver.GetTypeColorIndex(typeDeclaration));
			PerformPrepareItem();
		}

		/// <summary>
		/// Children are added in a fixed order: base types, derived types, nested types, then
		/// methods, properties, events and fields.
		/// </summary>
		private void AddChildItems(bool showInherited)
		{
			// A base-types node appears only when there is a base type or at least one interface,
			// and sealed types get no derived-types node; each node is added to Nodes before
			// SetTypeDeclaration prepares it.
			if ((GetTypeDeclaration().BaseType != null) || (GetTypeDeclaration().Interfaces.Count != 0))
			{
				BaseTypeItem baseTypes = new BaseTypeItem();
				Nodes.Add(baseTypes);
				baseTypes.SetTypeDeclaration(GetTypeDeclaration());
			}
			if (!GetTypeDeclaration().Sealed)
			{
				DerivedTypesItem derivedTypes = new DerivedTypesItem();
				Nodes.Add(derivedTypes);
				derivedTypes.SetTypeDeclaration(GetTypeDeclaration());
			}
			Nodes.AddRange(CreateNestedTypeItems(GetTypeDeclaration()));
			Nodes.AddRange(CreateMethodItems(GetTypeDeclaration(), showInherited));
			Nodes.AddRange(CreatePropertyItems(GetTypeDeclaration(), showInherited));
			Nodes.AddRange(CreateEventItems(GetTypeDeclaration(), showInherited));
			Nodes.AddRange(CreateFieldItems(GetTypeDeclaration(), showInherited));
		}

        private void ShowDocumentation()
        {
            XTrace.WriteLog(306);
            IWindowManager service = (IWindowManager) this.GetService(typeof(IWindowManager));
            service.Windows["DocumentationWindow"].Visible = true;
        }

		/// <summary>
		/// Expands first, then checks each direct child in turn: as a member, then as a property
		/// holding a matching accessor, then as an event holding a matching accessor. The first hit
		/// is returned, and null if none matches.
		/// </summary>
		internal MemberBrowserItem FindMemberItem(IMemberDeclaration memberDeclaration)
		{
			PerformExpandItem();
			foreach (AssemblyBrowserItem item in Nodes)
			{
				MemberBrowserItem memberItem = item as MemberBrowserItem;
				if ((memberItem != null) && memberDeclaration.Equals(memberItem.GetMember()))
				{
					return memberItem;
				}
				PropertyBrowserItem propertyItem = item as PropertyBrowserItem;
				if (propertyItem != null)
				{
					MemberBrowserItem accessorItem = propertyItem.FindNode(memberDeclaration);
					if (accessorItem != null)
					{
						return accessorItem;
					}
				}
				EventBrowserItem eventItem = item as EventBrowserItem;
				if (eventItem != null)
				{
					memberItem = eventItem.FindChildItem(memberDeclaration);
					if (memberItem != null)
					{
						return memberItem;
					}
				}
			}
			return null;
		}

        /// <summary>
        /// Builds one TypeDeclarationItem for each visible nested type, in the order NameFormatter
        /// returns them; nested types are never taken from base types.
        /// </summary>
        private TreeNode[] CreateNestedTypeItems(ITypeDeclaration typeDeclaration)
        {
            IVisibilityConfiguration service = (IVisibilityConfiguration) this.GetService(typeof(IVisibilityConfiguration));
            ArrayList list = new ArrayList();
            foreach (ITypeDeclaration item in NameFormatter.GetNestedTypes(typeDeclaration, service))
            {
                TypeDeclarationItem node = new TypeDeclarationItem();
                node.SetTypeDeclaration(item);
                list.Add(node);
            }
            TreeNode[] array = new TreeNode[list.Count];
            list.CopyTo(array, 0);
            return array;
        }

        /// <summary>
        /// Members are classified against this node's type, not the typeDeclaration argument, so
        /// during the base-type recursion every member becomes an inherited-style node. With
        /// showInherited, the call recurses on the resolved base type until BaseType is null, and
        /// adds an error node where a base cannot be resolved. Example: for Derived : Base :
        /// Object, the fields of Derived, Base and Object are concatenated, and the outermost sort
        /// orders the whole list by name.
        /// </summary>
        private TreeNode[] CreateFieldItems(ITypeDeclaration typeDeclaration, bool showInherited)
        {
            IVisibilityConfiguration service = (IVisibilityConfiguration) this.GetService(typeof(IVisibilityConfiguration));
            ArrayList list = new ArrayList();
            foreach (IFieldDeclaration item in NameFormatter.GetFields(typeDeclaration, service))
            {
                if (this.GetTypeDeclaration().Equals(item.DeclaringType))
                {
                    FieldTreeNode node = new FieldTreeNode();
                    node.BindField(item);
                    list.Add(node);
                }
                else
                {
                    FieldTreeNode2 inheritedNode = new FieldTreeNode2();
                    inheritedNode.ShowField(item);
                    list.Add(inheritedNode);
                }
            }
            if (showInherited)
            {
                ITypeDeclaration type;
                ErrorItem errorItem;
                if (typeDeclaration.BaseType != null)
                {
                    type = typeDeclaration.BaseType.Resolve();
                    if (type != null)
                    {
                        list.AddRange(this.CreateFieldItems(type, showInherited));
                    }
                    else
                    {
                        errorItem = new ErrorItem();
                        errorItem.SetMessage("Cannot resolve base type.");
                        list.Add(errorItem);
                    }
                }
                // Each recursion level sorts its own list, but the outermost call's sort fixes the
                // final order, and any unresolved-base error node is sorted in among the members.
                list.Sort(new TypeNodeComparer());
            }
            TreeNode[] array = new TreeNode[list.Count];
            list.CopyTo(array, 0);
            return array;
        }

        /// <summary>
        /// Same walk as CreateFieldItems: own methods get MethodDeclarationCommand nodes and others
        /// get MethodBrowserItem; without showInherited the list keeps NameFormatter's order,
        /// unsorted.
        /// </summary>
        private TreeNode[] CreateMethodItems(ITypeDeclaration typeDeclaration, bool showInherited)
        {
            IVisibilityConfiguration service = (IVisibilityConfiguration) this.GetService(typeof(IVisibilityConfiguration));
            ArrayList list = new ArrayList();
            foreach (IMethodDeclaration item in NameFormatter.GetMethods(typeDeclaration, service))
            {
                if (this.GetTypeDeclaration().Equals(item.DeclaringType))
                {
                    MethodDeclarationCommand node = new MethodDeclarationCommand();
                    node.BindMethod(item);
                    list.Add(node);
                }
                else
                {
                    MethodBrowserItem inheritedNode = new MethodBrowserItem();
                    inheritedNode.SetMethodReference(item);
                    list.Add(inheritedNode);
                }
            }
            if (showInherited)
            {
                ITypeDeclaration type;
                ErrorItem errorItem;
                if (typeDeclaration.BaseType != null)
                {
                    type = typeDeclaration.BaseType.Resolve();
                    if (type != null)
                    {
                        list.AddRange(this.CreateMethodItems(type, showInherited));
                    }
                    else
                    {
                        errorItem = new ErrorItem();
                        errorItem.SetMessage("Cannot resolve base type.");
                        list.Add(errorItem);
                    }
                }
                list.Sort(new TypeNodeComparer());
            }
            TreeNode[] array = new TreeNode[list.Count];
            list.CopyTo(array, 0);
            return array;
        }

        /// <summary>
        /// Same pattern for properties: own ones become PropertyBrowserItem, whose accessors
        /// FindMemberItem searches, and others become InheritedPropertyItem.
        /// </summary>
        private TreeNode[] CreatePropertyItems(ITypeDeclaration typeDeclaration, bool showInherited)
        {
            IVisibilityConfiguration service = (IVisibilityConfiguration) this.GetService(typeof(IVisibilityConfiguration));
            ArrayList list = new ArrayList();
            foreach (IPropertyDeclaration item in NameFormatter.GetProperties(typeDeclaration, service))
            {
                if (this.GetTypeDeclaration().Equals(item.DeclaringType))
                {
                    PropertyBrowserItem node = new PropertyBrowserItem();
                    node.SetPropertyDeclaration(item);
                    list.Add(node);
                }
                else
                {
                    InheritedPropertyItem inheritedNode = new InheritedPropertyItem();
                    inheritedNode.SetPropertyDeclaration(item);
                    list.Add(inheritedNode);
                }
            }
            if (showInherited)
            {
                ITypeDeclaration type;
                ErrorItem errorItem;
                if (typeDeclaration.BaseType != null)
                {
                    type = typeDeclaration.BaseType.Resolve();
                    if (type != null)
                    {
                        list.AddRange(this.CreatePropertyItems(type, showInherited));
                    }
                    else
                    {
                        errorItem = new ErrorItem();
                        errorItem.SetMessage("Cannot resolve base type.");
                        list.Add(errorItem);
                    }
                }
                list.Sort(new TypeNodeComparer());
            }
            TreeNode[] array = new TreeNode[list.Count];
            list.CopyTo(array, 0);
            return array;
        }

        /// <summary>
        /// Same pattern for events: own ones become EventBrowserItem, whose accessors
        /// FindMemberItem searches, and others become MemberBrowserItem2.
        /// </summary>
        private TreeNode[] CreateEventItems(ITypeDeclaration typeDeclaration, bool showInherited)
        {
            IVisibilityConfiguration service = (IVisibilityConfiguration) this.GetService(typeof(IVisibilityConfiguration));
            ArrayList list = new ArrayList();
            foreach (IEventDeclaration item in NameFormatter.GetEvents(typeDeclaration, service))
            {
                if (this.GetTypeDeclaration().Equals(item.DeclaringType))
                {
                    EventBrowserItem node = new EventBrowserItem();
                    node.BindEvent(item);
                    list.Add(node);
                }
                else
                {
                    MemberBrowserItem2 inheritedNode = new MemberBrowserItem2();
                    inheritedNode.SetEvent(item);
                    list.Add(inheritedNode);
                }
            }
            if (showInherited)
            {
                ITypeDeclaration type;
                ErrorItem errorItem;
                if (typeDeclaration.BaseType != null)
                {
                    type = typeDeclaration.BaseType.Resolve();
                    if (type != null)
                    {
                        list.AddRange(this.CreateEventItems(type, showInherited));
                    }
                    else
                    {
                        errorItem = new ErrorItem();
                        errorItem.SetMessage("Cannot resolve base type.");
                        list.Add(errorItem);
                    }
                }
                list.Sort(new TypeNodeComparer());
            }
            TreeNode[] array = new TreeNode[list.Count];
            list.CopyTo(array, 0);
            return array;
        }

        /// <summary>
        /// Selects the base type reference in the browser; does nothing for a type without a base
        /// type.
        /// </summary>
        private void GoToBaseType()
        {
            XTrace.WriteLog(312);
            if (GetTypeDeclaration().BaseType != null)
            {
                IAssemblyBrowser service = (IAssemblyBrowser) GetService(typeof(IAssemblyBrowser));
                service.ActiveItem = GetTypeDeclaration().BaseType;
            }
        }

		/// <summary>
		/// Clears every child, including the base and derived nodes, and rebuilds them with the
		/// flipped setting, so the change shows without collapsing the node.
		/// </summary>
		private void ToggleInheritedMembers()
		{
			XTrace.WriteLog(313);
			Nodes.Clear();
			showInheritedMembers = !showInheritedMembers;
			AddChildItems(showInheritedMembers);
		}

		protected override void OnExpandItem(EventArgs e)
		{
			IConfigurationManager service = (IConfigurationManager) GetService(typeof(IConfigurationManager));
			IConfiguration configuration = service["AssemblyBrowser"];
			// An absent property or the value "false" gives false, and any other value, such as
			// "true", gives true. When the configuration asks for inherited members it wins; only
			// when it is off does the toggled flag turn them on.
			bool showInherited = configuration.HasProperty("ShowInheritedMembers") && (configuration.GetProperty("ShowInheritedMembers") != "false");
			if (!showInherited && showInheritedMembers)
			{
				showInherited = true;
			}
			AddChildItems(showInherited);
			base.OnExpandItem(e);
		}

		protected override void OnPrepareItem(EventArgs e)
		{
			// An empty child makes the collapsed node expandable before its real children are
			// built.
			Nodes.Add(new AssemblyBrowserItem());
			base.OnPrepareItem(e);
		}

		public override bool QueryStatus(String command)
		{
			switch (command)
			{
				case "ActiveItem.Copy":
				case "ActiveItem.ToggleInheritedMembers":
				case "ActiveItem.ShowDocumentation":
				case "ActiveItem.ShowDisassembler":
				case "ActiveItem.ToggleBookmark":
				case "ActiveItem.SearchBing":
				case "ActiveItem.ShowAnalyzer":
					return true;
					
				// Interfaces are disabled for this command, and SearchMsdn follows
				// MsdnHelpCommand's Enabled value for this type.
				case "ActiveItem.GoToBaseType":
					return !GetTypeDeclaration().Interface;

				case "ActiveItem.SearchMsdn":
					return new MsdnHelpCommand(GetTypeDeclaration()).Enabled;
			}
			return base.QueryStatus(command);
		}

		/// <summary>
		/// Renders the full type declaration with the language's writer.
		/// </summary>
		public override void Write(IFormatter formatter, ILanguage language, ILanguageWriterConfiguration configuration)
		{
			ILanguageWriter writer = language.GetWriter(formatter, configuration);
			writer.WriteTypeDeclaration(GetTypeDeclaration());
		}

		public override String CommandBar
		{
			get
			{
				return "Browser.TypeDeclaration";
			}
		}

		// Nested Types
		private class TypeNodeComparer : IComparer
		{
			// Methods
			public int Compare(object x, object y)
			{
				// Orders nodes by Text using string.CompareTo, which compares with the current
				// culture; both arguments are cast to TreeNode.
				TreeNode node = (TreeNode) x;
				TreeNode node2 = (TreeNode) y;
				return node.Text.CompareTo(node2.Text);
			}
		}
	}
}
