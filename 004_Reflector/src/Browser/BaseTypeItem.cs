/*
 * Builds a Base Types tree for a type. Expanding the node walks the whole base class and interface
 * hierarchy at once, recursing through every base that resolves. Copy writes that tree to the
 * clipboard as tab-indented full names. SetTypeDeclaration must be called before the node is
 * expanded, since OnExpandItem reads the stored declaration.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

using Reflector.CodeModel;

using Reflector.NS013;
using Reflector.Application.Browser;

using Reflector.Common;

namespace Reflector.Browser
{
	/// <summary>
	/// The "Base Types" node of a type: its base class and interfaces, each one expanded in turn
	/// to its own base types.
	/// </summary>
	internal class BaseTypeItem : AssemblyBrowserItem
	{
		private ITypeDeclaration typeDeclaration;

		public void SetTypeDeclaration(ITypeDeclaration value)
		{
			typeDeclaration = value;
			Text = "Base Types";
			ImageIndex = SelectedImageIndex = 163;
			PerformPrepareItem();
		}

		private void Copy()
		{
			XTrace.WriteLog(302);
			// Expanding first makes sure the child nodes exist before they are written.
			PerformExpandItem();
			using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture))
			{
				Write(writer, string.Empty, Nodes);
				CopyToClipboard(writer.ToString());
			}
		}

		public override void Execute(String command)
		{
			switch (command)
			{
				case "ActiveItem.Copy":
					Copy();
					break;
				default:
					base.Execute(command);
					break;
			}
		}

		public override bool QueryStatus(String command)
		{
			switch (command)
			{
				case "ActiveItem.Copy":
					return true;
			}
			return base.QueryStatus(command);
		}

		/// <summary>
		/// A base type that cannot be resolved is shown without children.
		/// </summary>
		private void AddBaseTypes(TreeNode parent, ITypeDeclaration type)
		{
			// The base class is added before the interfaces, so when present it is the first
			// child.
			if (type.BaseType != null)
			{
				AddBaseType(parent, type.BaseType, type);
			}
			foreach (ITypeReference interfaceType in type.Interfaces)
			{
				AddBaseType(parent, interfaceType, type);
			}
		}

		private void AddBaseType(TreeNode parent, ITypeReference baseType, ITypeDeclaration type)
		{
			TypeReferenceItem node = new TypeReferenceItem();
			node.SetTypeReference(baseType);
			node.Context = type;
			node.PerformExpandItem();
			// A generic instance is resolved through its generic definition, so List<int> leads to
			// the declaration of List<T>. The recursion ends at types with no bases or at bases
			// that do not resolve.
			ITypeReference definition = (baseType.GenericType != null) ? baseType.GenericType : baseType;
			ITypeDeclaration baseDeclaration = definition.Resolve();
			if (baseDeclaration != null)
			{
				AddBaseTypes(node, baseDeclaration);
			}
			// The node and its whole subtree are built before it is attached to the parent.
			parent.Nodes.Add(node);
		}

		protected override void OnExpandItem(EventArgs e)
		{
			AddBaseTypes(this, typeDeclaration);
			base.OnExpandItem(e);
		}

		protected override void OnPrepareItem(EventArgs e)
		{
			Nodes.Add(new AssemblyBrowserItem());
			base.OnPrepareItem(e);
		}

		private void Write(StringWriter writer, string indent, System.Collections.ICollection nodes)
		{
			// Every child is cast to TypeReferenceItem. Only expanded nodes are descended into,
			// and each level adds one tab, so a base of a top-level base is written one tab in.
			foreach (TypeReferenceItem node in nodes)
			{
				writer.Write(indent);
				writer.Write(NameFormatter.GetFullName(node.GetTypeReference()));
				writer.WriteLine();
				if (node.IsExpanded)
				{
					Write(writer, indent + "\t", node.Nodes);
				}
			}
		}

		public override String CommandBar
		{
			get
			{
				return "Browser.BaseType";
			}
		}
	}
}
