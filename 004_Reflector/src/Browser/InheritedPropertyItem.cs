using System.Drawing;
using Reflector.CodeModel;
using Reflector.Common;

namespace Reflector.Browser {
	/// <summary>
	/// A browser item for a property inherited from a base type; activating it selects the
	/// property where it is declared.
	/// </summary>
	internal class InheritedPropertyItem : DisassemblerBrowserItem {

		public override void Activate() {
			IAssemblyBrowser service = (IAssemblyBrowser) base.GetService(typeof(IAssemblyBrowser));
			service.ActiveItem = this.GetMember();
		}

		public void SetPropertyDeclaration(IPropertyDeclaration value) {
			this.SetMember(value);
			base.Text = NameFormatter.GetPropertyName(value) + " { " + NameFormatter.GetFullTypeName(value.DeclaringType as ITypeReference) + " }";
			base.SelectedImageIndex = base.ImageIndex = ImageIndexResolver.GetMemberImageIndex(value);
			this.ForeColor = Color.FromArgb(ImageIndexResolver.GetMemberColorIndex(value));
		}
	}
}
