/*
 * Command item that owns the query editor window. Its constructor builds the form, starts a new
 * query and registers the New, Open, Save, editor, run, configure, build, import and export
 * commands in the shared registry, each bound to that form. UpdateCommandBar adds or removes the
 * query menus according to Enabled, and OnCommandExecuted sends a clicked button to a registry
 * command chosen by its caption. Unload releases the menus and disposes the form.
 */
using System;
using Reflector.Images;
using Reflector.NS056;
using Reflector.NS058;
using Reflector.Output;
using Reflector.Execution;

namespace Reflector.NS057 {
	
	internal class QueryEditor : AssemblyCommandItem {

		private FrmQuery queryForm;
		private QueryCommandState commandState;

		public QueryEditor(IServiceProvider serviceProvider) : base(serviceProvider, "QueryEditor") {
			QueryCommandInitializer.Initialize(serviceProvider);
			this.queryForm = new FrmQuery(serviceProvider);
			this.queryForm.NewQuery();
			QueryCommandRegistry.GetAllCommands().Add("New", new NewQueryCommand(this.queryForm, CommonImageList.New, new ICommandBarButton[0]));
			QueryCommandRegistry.GetAllCommands().Add("Open", new OpenQueryCommand(this.queryForm, CommonImageList.Open, new ICommandBarButton[0]));
			QueryCommandRegistry.GetAllCommands().Add("Save", new SaveQueryCommand2(this.queryForm, CommonImageList.Save, new ICommandBarButton[0]));
			QueryCommandRegistry.GetAllCommands().Add("QueryEditor", new ShowQueryEditorCommand(this.queryForm, CommonImageList.QueryEditor, new ICommandBarButton[0]));
			QueryCommandRegistry.GetAllCommands().Add("Start", new RunQueryCommand(this.queryForm, new ICommandBarButton[0]));
			QueryCommandRegistry.GetAllCommands().Add("Configure", new SaveQueryCommand(this.queryForm, new ICommandBarButton[0]));
			QueryCommandRegistry.GetAllCommands().Add("Build", new BuildQueryCommand(this.queryForm, new ICommandBarButton[0]));
			QueryCommandRegistry.GetAllCommands().Add("Import", new ImportQueryCommand(this.queryForm, new ICommandBarButton[0]));
			QueryCommandRegistry.GetAllCommands().Add("Export", new ExportQueryCommand(this.queryForm, new ICommandBarButton[0]));
			this.commandState = new QueryCommandState(serviceProvider);
		}

		/// <summary>
		/// Releases the menus before disposing the form that the registered commands refer to.
		/// </summary>
		internal void Unload() {
			this.commandState.Unload();
			this.queryForm.Dispose();
		}

		/// <summary>
		/// Query menus are added while the item is enabled and removed otherwise, before the base
		/// class refreshes the bar.
		/// </summary>
		protected override void UpdateCommandBar() {
			if (base.Enabled) {
				this.commandState.AddAllQueries();
			} else {
				this.commandState.RemoveAllMenus();
			}
			base.UpdateCommandBar();
		}

		/// <summary>
		/// Buttons are matched by exact caption text, so a caption not listed here does nothing
		/// when clicked. Senders that are not ICommandBarButton are ignored.
		/// </summary>
		internal override void OnCommandExecuted(object sender, EventArgs e) {
			UsageTracker.TrackFeature("QueryEditor");
			ICommandBarButton button = sender as ICommandBarButton;
			if (button != null) {
				if (button.Text == "Display Query Editor") {
					QueryCommandRegistry.GetQueryEditorCommand().Run();
					return;
				}
				if (button.Text == "Open Query") {
					QueryCommandRegistry.GetOpenCommand().Run();
					return;
				}
				if (button.Text == "New Query") {
					QueryCommandRegistry.GetNewCommand().Run();
					return;
				}
				if (button.Text == "Import Query") {
					QueryCommandRegistry.GetImportCommand().Run();
					return;
				}
				if (button.Text == "Export Query") {
					QueryCommandRegistry.GetExportCommand().Run();
				}
			}
		}
	}
}
