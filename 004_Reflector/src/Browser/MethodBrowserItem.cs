/*
 * Tree item for a method reference. Setting the reference stores it as the node's member and
 * derives the node's caption, icon and text colour from it. Activating the item looks up the
 * assembly browser service and makes this method the active item.
 */
namespace Reflector.Browser {
	using Reflector;
	using Reflector.CodeModel;
	
	internal class MethodBrowserItem : DisassemblerBrowserItem {
		public override void Activate() {
			this.ShowMethod();
		}
		
		public IMethodReference GetMethodReference() {
			return (IMethodReference)this.GetMember();
		}
		
		public void SetMethodReference(IMethodReference value) {
			this.SetMember(value);
			// The caption is the method name followed by the declaring type's name in braces.
			this.Text = Reflector.Common.NameFormatter.GetMethodName(value) + " { " + Reflector.Common.NameFormatter.GetTypeName(value.DeclaringType as ITypeReference) + " }";
			this.SelectedImageIndex = this.ImageIndex = Reflector.Common.ImageIndexResolver.GetMemberImageIndex(value);
			this.ForeColor = System.Drawing.Color.FromArgb(Reflector.Common.ImageIndexResolver.GetMemberColorIndex(value));
		}
		
		public void ShowMethod() {
			IAssemblyBrowser assemblyBrowser = (IAssemblyBrowser)this.GetService(typeof(IAssemblyBrowser));
			assemblyBrowser.ActiveItem = this.GetMethodReference();
		}
	}
}
