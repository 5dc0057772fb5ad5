/*
 * Shows one field as a browser tree node. ShowField stores the field as the node's member and sets
 * the label, icon and colour from it. Activating the node reads that stored field back and hands
 * it to the assembly browser service as its active item.
 */
using Reflector;
using Reflector.CodeModel;
using Reflector.Common;

namespace Reflector.Browser
{
	// Methods
	internal class FieldTreeNode2 : DisassemblerBrowserItem
	{
		public override void Activate()
		{
			this.SelectInBrowser();
		}

		public IFieldReference SelectedField()
		{
			return (IFieldReference) base.GetMember();
		}

		public void ShowField(IFieldReference value)
		{
			base.SetMember(value);
			base.Text = NameFormatter.FormatField(value) + " { " + NameFormatter.FormatType(value.DeclaringType as ITypeReference) + " }";
			int image = ImageIndexResolver.GetMemberImageIndex(value);
			base.ImageIndex = image;
			base.SelectedImageIndex = image;
			this.ForeColor = System.Drawing.Color.FromArgb(ImageIndexResolver.GetMemberColorIndex(value));
		}

		public void SelectInBrowser()
		{
			IAssemblyBrowser service = (IAssemblyBrowser) base.GetService(typeof(IAssemblyBrowser));
			service.ActiveItem = this.SelectedField();
		}
	}
}
