/*
 * Adds an "Open Xaml With ..." submenu for embedded .resources items, with one button per entry
 * whose key ends in .xaml. OnActiveItemChanged scans the resource and rebuilds the buttons each
 * time the selection changes. Clicking a button shows the open-with dialog, saves the chosen entry
 * to the Reflector\Resources folder and launches the selected application on it. The
 * openWithManager configuration is shared between the dialog and later clicks.
 */
namespace Reflector.NS057
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Resources;
	using System.Windows.Forms;
	using Reflector.CodeModel;
	using Reflector;
	using Reflector.Images;
	using Reflector.NS056;
	using Reflector.NS058;
	using Reflector.OpenWith;
	using Reflector.PowerCommands.Common;

	// This command will take a selected Resource and open it with a selected application
	class OpenXamlWithCommand : OpenCommandItem
	{
		private readonly OpenWithConfiguration openWithManager;

		public OpenXamlWithCommand(IServiceProvider serviceProvider)
			: base(serviceProvider, "OpenXamlWithCommand")
		{
			this.openWithManager = new OpenWithConfiguration(serviceProvider);
			// Loaded once at construction, so the first dialog shows the saved list of
			// applications.
			this.openWithManager.Populate();
		}

		#region Events

		internal override void HandleClick(object sender, EventArgs e)
		{
			UsageTracker.LogEvent("OpenXamlWithCommand");

			var toolItet = (ICommandBarItem) sender;
			// The button text is the resource key, because OnActiveItemChanged creates the buttons
			// from the .xaml key names.
			var exe = toolItet.Text;
			var resource = ActiveItem as IEmbeddedResource;
			if (resource != null)
			{
				var frmOpenWith = new FrmOpenWith(this.openWithManager);
				if (frmOpenWith.ShowDialog() == DialogResult.OK)
				{
					this.openWithManager.Save();
				}
				else
				{
					// Reloading after a cancelled dialog discards any list edits made in the
					// dialog, so the next click starts from the saved state.
					this.openWithManager.Populate();
				}

				// The selected application is still used after Cancel if the dialog returns one.
				var app = frmOpenWith.GetApplication();
				if (app != null)
				{
					var tempPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\Reflector\Resources";
					Directory.CreateDirectory(tempPath);
					// Only the last path segment of the key is kept, e.g. "themes/generic.xaml"
					// becomes "generic.xaml".
					var file = Path.Combine(tempPath, Path.GetFileName(exe));

					IOHelper.SaveEmbeddedStreamResource(exe, file, resource);
					if (file != null)
					{
						this.StartProcess(this.CreateStartInfo(app, string.Format("\"{0}\"", file), Path.GetDirectoryName(file)));
					}
				}
			}
		}

		/// <summary>
		/// Reads resource.Value as a .resources stream and appends every key whose extension is
		/// exactly ".xaml". The list is added to, not cleared, so the result is true if the list
		/// held anything beforehand.
		/// </summary>
		bool HasXamlContent(IEmbeddedResource resource, ref List<string> resourcesToOpen)
		{
			using (var stream = new MemoryStream(resource.Value))
			{
				var resourceReader = new ResourceReader(stream);
				try
				{
					var enumerator = resourceReader.GetEnumerator();
					while (enumerator.MoveNext())
					{
						if (Path.GetExtension(enumerator.Key.ToString()) == ".xaml")
						{
							resourcesToOpen.Add(enumerator.Key.ToString());
						}
					}
				}
				finally
				{
					// The reader is closed even when enumeration throws, and the exception then
					// propagates to OnActiveItemChanged.
					resourceReader.Close();
				}
			}

			return resourcesToOpen.Count > 0;
		}

		protected override void OnActiveItemChanged()
		{
			var resource = ActiveItem as IEmbeddedResource;
			if (resource != null)
			{
				var resourcesToOpen = new List<string>();
				if (Path.GetExtension(resource.Name) == ".resources" && HasXamlContent(resource, ref resourcesToOpen))
				{
					GetCommandBar().SetVisible("Browser.Resource", "Open Xaml With ...", true);
					// Clearing before AddButtons keeps buttons from the previously selected
					// resource out of the submenu.
					GetCommandBar().ClearItems("Open Xaml With ...");

					GetCommandBar().AddButtons("Open Xaml With ...", resourcesToOpen, new EventHandler(HandleClick));
				}
				else
				{
					GetCommandBar().SetVisible("Browser.Resource", "Open Xaml With ...", false);
					GetCommandBar().ClearItems("Open Xaml With ...");
				}
			}

		}
		#endregion

	}
}
