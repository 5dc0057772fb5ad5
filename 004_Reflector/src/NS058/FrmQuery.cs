using System;
using System.Drawing;
using System.Windows.Forms;
using Reflector.Execution;
using Reflector.Images;
using Reflector.Output;
using Reflector.PowerCommands.Configuration.Query;

namespace Reflector.NS058
{
	/// <summary>
	/// The query editor: the source of one query and a toolbar for the query commands. Closing
	/// only hides it, so the query being edited stays.
	/// </summary>
	internal class FrmQuery : Form
	{
		private IServiceProvider serviceProvider;
		private ReflectorQuery query;
		private bool modified;
		private ToolStrip toolStrip = new ToolStrip();
		private TextBox sourceCode = new TextBox();
		private StatusStrip statusStrip = new StatusStrip();
		private ToolStripStatusLabel statusLabel = new ToolStripStatusLabel();

		public FrmQuery(IServiceProvider serviceProvider)
		{
			this.serviceProvider = serviceProvider;
			this.Text = "Query Editor";
			this.ClientSize = new Size(640, 480);
			this.ShowInTaskbar = false;
			this.sourceCode.Multiline = true;
			this.sourceCode.AcceptsTab = true;
			this.sourceCode.AcceptsReturn = true;
			this.sourceCode.WordWrap = false;
			this.sourceCode.ScrollBars = ScrollBars.Both;
			this.sourceCode.Font = new Font("Courier New", 9f);
			this.sourceCode.Dock = DockStyle.Fill;
			this.sourceCode.TextChanged += delegate { this.modified = true; };
			this.AddButton("New", CommonImageList.New, "New");
			this.AddButton("Open", CommonImageList.Open, "Open");
			this.AddButton("Save", CommonImageList.Save, "Save");
			this.AddButton("Configure", CommonImageList.Configure, "Configure");
			this.toolStrip.Items.Add(new ToolStripSeparator());
			this.AddButton("Build", CommonImageList.Build, "Build");
			this.AddButton("Run", CommonImageList.Start, "Start");
			this.toolStrip.Items.Add("Stop", CommonImageList.Stop, delegate { QueryWindowBase.SetBusy(true); });
			this.toolStrip.Items.Add(new ToolStripSeparator());
			this.AddButton("Import", CommonImageList.Import, "Import");
			this.AddButton("Export", CommonImageList.Export, "Export");
			this.statusStrip.Items.Add(this.statusLabel);
			this.Controls.Add(this.sourceCode);
			this.Controls.Add(this.toolStrip);
			this.Controls.Add(this.statusStrip);
		}

		/// <summary>
		/// A button runs the query command registered under key when it is clicked.
		/// </summary>
		private void AddButton(string text, Image image, string key)
		{
			this.toolStrip.Items.Add(text, image, delegate { QueryCommandRegistry.GetAllCommands()[key].Run(); });
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			if (e.CloseReason == CloseReason.UserClosing)
			{
				e.Cancel = true;
				this.Hide();
			}
			base.OnFormClosing(e);
		}

		/// <summary>
		/// Starts a new, unsaved query ("Temp") with the starting source for its type.
		/// </summary>
		public void NewQuery()
		{
			ReflectorQuery newQuery = new ReflectorQuery();
			newQuery.Name = "Temp";
			this.SetQuery(newQuery);
			this.SetSourceCode(QueryCommandInitializer.GetSourceCode(newQuery));
		}

		public ReflectorQuery GetQuery()
		{
			return this.query;
		}

		public void SetQuery(ReflectorQuery value)
		{
			this.query = value;
			this.statusLabel.Text = value.Name;
		}

		public TextBox SourceCode
		{
			get { return this.sourceCode; }
		}

		public void SetSourceCode(string text)
		{
			this.sourceCode.Text = text;
			this.modified = true;
		}

		/// <summary>
		/// Whether the source was changed since it was last built.
		/// </summary>
		public bool IsModified()
		{
			return this.modified;
		}

		/// <summary>
		/// Copies the editor's text into the query.
		/// </summary>
		public void CopySourceToQuery()
		{
			this.query.SourceCode = this.sourceCode.Text;
		}

		/// <summary>
		/// Marks the query's DLL as built from the editor's text.
		/// </summary>
		public void MarkBuilt()
		{
			this.modified = false;
		}

		/// <summary>
		/// Takes the settings chosen in the configuration dialog; a query saved before is saved
		/// again with them.
		/// </summary>
		public void Save(ReflectorQuery value)
		{
			this.SetQuery(value);
			if (value.IndexAsInt32 >= 0)
			{
				this.CopySourceToQuery();
				QueryCommandInitializer.Save(value);
			}
		}

		public void ShowEditor()
		{
			this.Show();
			this.Activate();
		}
	}
}
