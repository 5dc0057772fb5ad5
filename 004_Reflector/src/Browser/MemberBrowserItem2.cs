/*
 * Browser item for an event: SetEvent stores the event as the item's member and derives its
 * caption, icon and text colour from it, and activating the item makes that event the assembly
 * browser's active item.
 */
using System.Drawing;
using Reflector.CodeModel;
using Reflector.Common;

namespace Reflector.Browser {
	internal class MemberBrowserItem2 : DisassemblerBrowserItem {

		public override void Activate() {
			this.ActivateInBrowser();
		}

		public IEventReference GetEvent() {
			return (IEventReference) this.GetMember();
		}

		public void SetEvent(IEventReference eventReference) {
			this.SetMember(eventReference);
			base.Text = NameFormatter.GetDisplayName(eventReference) + " { " + NameFormatter.GetFullTypeName(eventReference.DeclaringType as ITypeReference) + " }";
			base.SelectedImageIndex = base.ImageIndex = ImageIndexResolver.GetMemberImageIndex(eventReference);
			this.ForeColor = Color.FromArgb(ImageIndexResolver.GetMemberColorIndex(eventReference));
		}

		public void ActivateInBrowser() {
			// GetService must supply an IAssemblyBrowser here for activation to work.
			IAssemblyBrowser service = (IAssemblyBrowser) base.GetService(typeof(IAssemblyBrowser));
			service.ActiveItem = this.GetEvent();
		}
	}
}
