/*
 * Base for member nodes in the browser, storing the member in the inherited Value. Execute and
 * QueryStatus share a set of command names: each command run here reports as enabled, except the
 * MSDN search, whose status comes from MsdnHelpCommand.Enabled. Unknown commands go on to
 * AssemblyBrowserItem.
 */
namespace Reflector.Browser
{
    using Reflector;
    using Reflector.NS013;
    using Reflector.Common;
    using Reflector.CodeModel;
    using System.Windows.Forms;

    internal class MemberBrowserItem : Reflector.Application.Browser.AssemblyBrowserItem
    {
		public override void Execute(string command)
		{
			switch (command)
			{
				case "ActiveItem.ToggleBookmark":
					ToggleBookmark();
					return;

				case "ActiveItem.ShowDocumentation":
					ShowDocumentation();
					return;

				case "ActiveItem.SearchBing":
					new BingSearchCommand(GetMember()).Search();
					return;

				case "ActiveItem.SearchMsdn":
					new MsdnHelpCommand(GetMember()).OpenHelp();
					return;

				case "ActiveItem.ShowDisassembler":
					ShowDisassembler();
					return;

				case "ActiveItem.ShowAnalyzer":
					ShowAnalyzer();
					return;
			}
			base.Execute(command);
		}

		public IMemberDeclaration GetMember()
		{
			// Throws InvalidCastException if Value holds a non-null object that is not a member
			// declaration.
			return (IMemberDeclaration)Value;
		}

		public void SetMember(IMemberDeclaration value)
		{
			Value = value;
		}

		public void ShowDocumentation()
		{
			XTrace.WriteLog(306);
            IWindowManager service = (IWindowManager)GetService(typeof(IWindowManager));
			// Depends on the window manager holding a window under the key DocumentationWindow.
			service.Windows["DocumentationWindow"].Visible = true;
		}

		public override bool QueryStatus(string command)
		{
            switch (command)
            {
                case "ActiveItem.ToggleBookmark":
                case "ActiveItem.ShowDocumentation":
                case "ActiveItem.SearchBing":
                case "ActiveItem.ShowDisassembler":
                case "ActiveItem.ShowAnalyzer":
                    return true;

                case "ActiveItem.SearchMsdn":
                    // A new command object is built on each status query.
                    return new MsdnHelpCommand(GetMember()).Enabled;
            }
            return base.QueryStatus(command);
		}
    }
}
