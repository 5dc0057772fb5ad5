/*
 * Browser item that keeps a member reference in its base Value and handles the
 * "ActiveItem.ShowDisassembler" command itself, passing every other command to the base class.
 */
using Reflector.Application.Browser;
using Reflector.CodeModel;

namespace Reflector.Browser {

	internal class DisassemblerBrowserItem : AssemblyBrowserItem {

		public override void Execute(string command) {
			switch (command) {
				case "ActiveItem.ShowDisassembler":
					ShowDisassembler();
					return;
			}
			base.Execute(command);
		}

		/// <summary>
		/// The cast throws if Value holds anything other than an IMemberReference.
		/// </summary>
		public IMemberReference GetMember() {
			return (IMemberReference) base.Value;
		}

		public void SetMember(IMemberReference member) {
			base.Value = member;
		}

		public override bool QueryStatus(string command) {
			switch (command) {
				case "ActiveItem.ShowDisassembler":
					return true;
			}
			return base.QueryStatus(command);
		}
	}
}
