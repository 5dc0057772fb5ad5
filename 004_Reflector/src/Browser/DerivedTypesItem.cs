/*
 * Tree node that lists, under a type, each type the inheritance map reports as deriving from it.
 * SetTypeDeclaration stores the type and prepares the node with a placeholder child. Expanding it
 * builds a TypeInheritanceMap from the assembly manager and visibility services and recursively
 * adds a TypeReferenceItem for each derived type. The Copy command expands the node and puts the
 * expanded subtree on the clipboard as tab-indented full type names.
 */
using System;
using System.Collections;
using System.CodeDom.Compiler;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

using Reflector.CodeModel;

using Reflector.NS013;
using Reflector.Browser;
using Reflector.Application.Browser;

using Reflector.Common;

namespace Reflector.Browser
{
	internal class DerivedTypesItem : AssemblyBrowserItem
	{
		/// <summary>
		/// Type whose subclasses are listed; SetTypeDeclaration sets it before the node can be
		/// expanded.
		/// </summary>
		private ITypeDeclaration typeDeclaration;

		/// <summary>
		/// Expands first so that the node has children to write.
		/// </summary>
		private void Copy()
		{
			XTrace.WriteLog(302);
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

		public void SetTypeDeclaration(ITypeDeclaration value)
		{
			typeDeclaration = value;
			Text = "Derived Types";
			ImageIndex = SelectedImageIndex = 164;
			PerformPrepareItem();
		}

		/// <summary>
		/// Depth-first: each child's own derived types are added before the child is attached to
		/// parent, so a whole subtree is built before it joins the tree.
		/// </summary>
		private void AddDerivedTypes(TreeNode parent, ITypeDeclaration type, TypeInheritanceMap inheritanceMap)
		{
			foreach (ITypeDeclaration item in inheritanceMap.GetDerivedTypes(type))
			{
				TypeReferenceItem node = new TypeReferenceItem();
				node.SetTypeReference(item);
				node.PerformExpandItem();
				AddDerivedTypes(node, item, inheritanceMap);
				parent.Nodes.Add(node);
			}
		}

		protected override void OnExpandItem(EventArgs e)
		{
			// Batches tree updates and shows a wait cursor, and the finally block restores both
			// even if building fails. TreeView is used outside the try, so the node must be in a
			// tree when it is expanded.
			Cursor current = Cursor.Current;
			TreeView.BeginUpdate();
			try
			{
				Cursor.Current = Cursors.WaitCursor;
				IAssemblyManager service = (IAssemblyManager) GetService(typeof(IAssemblyManager));
				IVisibilityConfiguration configuration = (IVisibilityConfiguration) GetService(typeof(IVisibilityConfiguration));
				TypeInheritanceMap inheritanceMap = new TypeInheritanceMap(service, configuration);
				AddDerivedTypes(this, typeDeclaration, inheritanceMap);
			}
			catch (NotSupportedException exception)
			{
				// A NotSupportedException becomes an error child carrying its message; nodes added
				// before the failure stay.
				ErrorItem node = new ErrorItem();
				node.SetMessage(exception.Message);
				Nodes.Add(node);
			}
			finally
			{
				TreeView.EndUpdate();
				Cursor.Current = current;
			}
			base.OnExpandItem(e);
		}

		protected override void OnPrepareItem(EventArgs e)
		{
			// An empty child makes the collapsed node expandable before its real children are
			// computed.
			Nodes.Add(new AssemblyBrowserItem());
			base.OnPrepareItem(e);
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
		/// Writes one line per node, with one tab per level of depth, and recurses only into
		/// expanded nodes; for example, A with an expanded child B gives "A" and then "\tB".
		/// </summary>
		private void Write(StringWriter writer, string indent, ICollection nodes)
		{
			// Only TypeReferenceItem children are written; any other node type is skipped.
			foreach (TreeNode child in nodes)
			{
				TypeReferenceItem node = child as TypeReferenceItem;
				if (node == null)
				{
					continue;
				}
				writer.Write(indent);
				writer.Write(NameFormatter.GetFullTypeName(node.GetTypeReference()));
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
				return "Browser.DerivedType";
			}
		}
	}
}
