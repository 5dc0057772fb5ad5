/*
 * Tree node for one field declaration in the assembly browser. BindField must run first: it stores
 * the field as the node's member and sets its label, icon and colour, and the other members read
 * the field back through GetField. Execute handles copying the field name and jumping to the
 * field's type, which QueryStatus reports as available, and passes other commands to the base
 * item. Activating the node opens the disassembler.
 */
namespace Reflector.Browser
{
	using System.Drawing;
	using System.Reflection;
	using System.Windows.Forms;
	using Reflector.CodeModel;
	using Reflector.Common;

	internal class FieldTreeNode : MemberBrowserItem
	{
		public FieldTreeNode()
		{
		}

		#region Properties
		public override string CommandBar
		{
			get { return "Browser.FieldDeclaration"; }
		}

		public IFieldDeclaration GetField()
		{
			// The cast expects the member set by BindField; any other member type throws
			// InvalidCastException.
			return (IFieldDeclaration) this.GetMember();
		}
		#endregion

		#region Public methods
		public void BindField(IFieldDeclaration field)
		{
			this.SetMember(field);
			this.Text = NameFormatter.Format((IFieldReference) field);
			// Both image indexes get the same value, so the icon stays the same when the node is
			// selected.
			this.SelectedImageIndex = this.ImageIndex = ImageIndexResolver.GetMemberImageIndex((IMemberReference) field);
			ForeColor = Color.FromArgb(ImageIndexResolver.GetMemberColorIndex((IMemberReference) field));
		}

		public override void Write(IFormatter formatter, ILanguage language, ILanguageWriterConfiguration configuration)
		{
			language.GetWriter(formatter, configuration).WriteFieldDeclaration(this.GetField());
		}
		#endregion

		#region Execute methods
		public override void Execute(string command)
		{
			switch (command)
			{
				case "ActiveItem.Copy":
					CopyToClipboard(GetField().Name);
					break;
				case "ActiveItem.GoToFieldType":
					GoToFieldType();
					break;
				default:
					base.Execute(command);
					break;
			}
		}
		#endregion

		#region QueryStatus methods
		public override bool QueryStatus(string command)
		{
			switch (command)
			{
				case "ActiveItem.Copy":
				case "ActiveItem.GoToFieldType":
					return true;
				default:
					return base.QueryStatus(command);
			}
		}
		#endregion

		#region Secondary methods
		public override void Activate()
		{
			this.ShowDisassembler();
		}

		private void GoToFieldType()
		{
			Reflector.NS013.XTrace.WriteLog(308u);
			IAssemblyBrowser browser = (IAssemblyBrowser) this.GetService(typeof(IAssemblyBrowser));
			browser.ActiveItem = GetField().FieldType;
		}
		#endregion
	}
}
