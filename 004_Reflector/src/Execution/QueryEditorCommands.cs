using System.Drawing;
using System.Windows.Forms;
using Reflector.NS058;
using Reflector.NS064;
using Reflector.Output;
using Reflector.PowerCommands.Configuration.Query;

namespace Reflector.Execution
{
	/// <summary>
	/// Starts a new, unsaved query in the editor.
	/// </summary>
	internal class NewQueryCommand : QueryCommandBase
	{
		public NewQueryCommand(FrmQuery owner, Image image, ICommandBarButton[] buttons)
			: base(owner, image, buttons)
		{
		}

		public override void Run()
		{
			Owner.NewQuery();
			Owner.ShowEditor();
		}
	}

	/// <summary>
	/// Opens a saved query in the editor, or deletes it when the dialog's Delete is chosen.
	/// </summary>
	internal class OpenQueryCommand : QueryCommandBase
	{
		public OpenQueryCommand(FrmQuery owner, Image image, ICommandBarButton[] buttons)
			: base(owner, image, buttons)
		{
		}

		public override void Run()
		{
			using (FrmOpenQuery dialog = new FrmOpenQuery())
			{
				DialogResult result = dialog.ShowDialog();
				ReflectorQuery query = dialog.GetSelectedQuery();
				if (query == null)
					return;
				if (result == DialogResult.OK)
				{
					Owner.SetQuery(query);
					Owner.SetSourceCode(QueryCommandInitializer.GetSourceCode(query));
					Owner.ShowEditor();
				}
				else if (result == DialogResult.Yes)
				{
					QueryCommandInitializer.RemoveQuery(query);
				}
			}
		}
	}

	/// <summary>
	/// Asks for the name, place, type and output of the editor's query, then saves it.
	/// </summary>
	internal class SaveQueryCommand2 : QueryCommandBase
	{
		public SaveQueryCommand2(FrmQuery owner, Image image, ICommandBarButton[] buttons)
			: base(owner, image, buttons)
		{
		}

		public override void Run()
		{
			using (FrmSaveQuery dialog = new FrmSaveQuery(Owner.GetQuery()))
			{
				if (dialog.ShowDialog() == DialogResult.OK)
				{
					Owner.CopySourceToQuery();
					QueryCommandInitializer.Save(Owner.GetQuery());
				}
			}
		}
	}

	internal class ShowQueryEditorCommand : QueryCommandBase
	{
		public ShowQueryEditorCommand(FrmQuery owner, Image image, ICommandBarButton[] buttons)
			: base(owner, image, buttons)
		{
		}

		public override void Run()
		{
			Owner.ShowEditor();
		}
	}

	/// <summary>
	/// Compiles the editor's source into the query's DLL; compiler errors are shown and leave the
	/// editor marked as changed.
	/// </summary>
	internal class BuildQueryCommand : QueryCommandBase
	{
		public BuildQueryCommand(FrmQuery owner, ICommandBarButton[] buttons)
			: base(owner, buttons)
		{
		}

		public override void Run()
		{
			Owner.CopySourceToQuery();
			string errors = QueryCommandInitializer.Build(Owner.GetQuery());
			if (errors.Length == 0)
				Owner.MarkBuilt();
			else
				MessageBox.Show(errors, "Build Query", MessageBoxButtons.OK, MessageBoxIcon.Error);
		}
	}

	/// <summary>
	/// Writes the editor's query, source included, to an XML file that Import reads back.
	/// </summary>
	internal class ExportQueryCommand : QueryCommandBase
	{
		public ExportQueryCommand(FrmQuery owner, ICommandBarButton[] buttons)
			: base(owner, buttons)
		{
		}

		public override void Run()
		{
			using (FrmSaveQuery dialog = new FrmSaveQuery(Owner.GetQuery()))
			{
				dialog.ConfigureForExport();
				if (dialog.ShowDialog() != DialogResult.OK)
					return;
			}
			using (SaveFileDialog dialog = new SaveFileDialog())
			{
				dialog.AddExtension = true;
				dialog.DefaultExt = ".xml";
				dialog.Filter = "Xml files (*.xml)|*.xml";
				if (dialog.ShowDialog() == DialogResult.OK)
				{
					Owner.CopySourceToQuery();
					QueryDocument document = new QueryDocument(Owner.GetQuery());
					document.SourceCode = Owner.GetQuery().SourceCode;
					document.Save(dialog.FileName);
				}
			}
		}
	}
}
