/*
 * Imports a query from an XML file the user picks and loads it into the owning query form. The
 * query is saved only if the user then confirms the save dialog.
 */
using Reflector;
using Reflector.CodeModel;
using Reflector.PowerCommands.Configuration.Query;
using Reflector.ImageIndexing;
using Reflector.Output;
using Reflector.NS064;
using Reflector.NS058;
using Microsoft.Win32;

namespace Reflector.Execution
{
	internal class ImportQueryCommand : QueryCommandBase
	{
		public ImportQueryCommand(FrmQuery owner, ICommandBarButton[] buttons)
			: base(owner, buttons)
		{
		}

		private void OpenQuery()
		{
            System.Windows.Forms.OpenFileDialog dlg = new System.Windows.Forms.OpenFileDialog();
            dlg.AddExtension = true;
			dlg.DefaultExt = ".xml";
			dlg.Filter = "Xml files (*.xml)|*.xml";
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				QueryDocument document = QueryDocument.Load(dlg.FileName);
				// The query is put on the form first, because the save dialog is built from what
				// GetQuery returns.
				Owner.SetQuery(document.ToReflectorQuery());

				FrmSaveQuery savequery = new FrmSaveQuery(Owner.GetQuery());
                if (savequery.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				{
					// The source code is pushed into the form and then read back from the editor
					// text, so the saved query matches what the form shows. Cancelling the save
					// dialog leaves the imported query loaded but unsaved.
					Owner.SetSourceCode(document.SourceCode);
                    Owner.GetQuery().SourceCode = Owner.SourceCode.Text;
					QueryCommandInitializer.Save(Owner.GetQuery());
                }
			}
		}

		public override void Run()
		{
			OpenQuery();
		}
	}
}
