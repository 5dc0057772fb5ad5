/*
 * A browser tree item for one method declaration. BindMethod stores the method and sets the item's
 * label, icon and colour from it. Activating the item opens the disassembler. Write renders the
 * declaration through the chosen language's writer. Copy puts the method name on the clipboard,
 * and every other command goes to the base class.
 */
namespace Reflector.Browser {
    using Reflector;
    using Reflector.CodeModel;
    using Reflector.Common;
    using System.Drawing;
    using System.Windows.Forms;

    internal class MethodDeclarationCommand : MemberBrowserItem {
        // Methods
        public override void Activate() {
            this.ShowDisassembler();
        }

        public override void Execute(string commandName) {
            string str;
            // Only the copy command is handled here. Any other name, null included, falls through
            // to the base class, and QueryStatus below mirrors this.
            if (((str = commandName) != null) && (str == "ActiveItem.Copy")) {
                this.CopyToClipboard(this.SelectedMethod().Name);
            }
            else {
                base.Execute(commandName);
            }
        }

        public IMethodDeclaration SelectedMethod() {
            // The cast relies on the member having been stored by BindMethod as a method
            // declaration.
            return (IMethodDeclaration) this.GetMember();
        }

        public void BindMethod(IMethodDeclaration method) {
            this.SetMember(method);
            base.Text = NameFormatter.FormatName(method);
            this.SelectedImageIndex = this.ImageIndex = ImageIndexResolver.GetMemberImageIndex((IMemberReference) method);
            this.ForeColor = Color.FromArgb(ImageIndexResolver.GetMemberColorIndex((IMemberReference) method));
        }

        public override bool QueryStatus(string commandName) {
            string str;
            return ((((str = commandName) != null) && (str == "ActiveItem.Copy")) || base.QueryStatus(commandName));
        }

        public override void Write(IFormatter formatter, ILanguage language, ILanguageWriterConfiguration configuration) {
            language.GetWriter(formatter, configuration).WriteMethodDeclaration(this.SelectedMethod());
        }

        // Properties
        public override string CommandBar {
            get {
                return "Browser.MethodDeclaration";
            }
        }
    }
}
