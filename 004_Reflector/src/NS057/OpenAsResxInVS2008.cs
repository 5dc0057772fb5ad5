/*
 * Adds a resource-browser command that writes an embedded resource out as a .resx file and opens
 * it in devenv.exe. The executable path is fixed when the object is built. OnActiveItemChanged
 * shows the command only for resources named *.resources, and only while that executable exists.
 */
namespace Reflector.NS057
{
	using System;
	using System.IO;
	using Reflector.CodeModel;
	using Reflector;
	using Reflector.Images;
	using Reflector.NS056;
	using Reflector.NS060;
	using Reflector.PowerCommands.Common;

	class OpenAsResxInVS2008 : OpenCommandItem
	{
	    private readonly FileChecker fileChecker;
	    private readonly string externalPath;

        public OpenAsResxInVS2008(IServiceProvider serviceProvider) : base(serviceProvider, "OpenAsResxInVS2008")
		{
            this.externalPath = string.Format(@"{0}\Microsoft Visual Studio 9.0\Common7\IDE\devenv.exe", Config.ProgramFilesPath());
            // Only OnActiveItemChanged uses this checker, so the existence check is repeated on
            // every selection change.
            this.fileChecker = new FileChecker(externalPath);
		}

        #region Events

        internal override void HandleClick(object sender, EventArgs e)
        {
            UsageTracker.LogEvent("OpenAsResxInVS2008");

            // Linked resources are ignored here, although OnActiveItemChanged can show the command
            // for any IResource.
            var resource = ActiveItem as IEmbeddedResource;
            if (resource != null)
            {
                var tempPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\Reflector\Resources";
                Directory.CreateDirectory(tempPath);
                // For example, a resource named "Form1.resources" is saved as
                // "Form1.resources.resx" in the Reflector\Resources folder, overwriting any
                // earlier export with that name.
                var file = Path.Combine(tempPath, Path.GetFileName(resource.Name)) + ".resx";

                IOHelper.SaveResourceAsResx(file, resource);
                // The path is quoted so that folders containing spaces reach devenv as a single
                // argument.
                this.StartProcess(this.CreateStartInfo(externalPath, string.Format("\"{0}\"", file), Path.GetDirectoryName(file)));
            }
        }

        protected override void OnActiveItemChanged()
        {
            var resource = ActiveItem as IResource;
            // When the new item is not a resource, the visibility from the previous item is left
            // as it was.
            if (resource != null)
            {
                // The extension comparison is ordinal and case-sensitive, so "X.RESOURCES" hides
                // the command.
                bool enabled = Path.GetExtension(resource.Name) == ".resources" && this.fileChecker.Exists();
                GetCommandBar().SetVisible("Browser.Resource", "Open in VS2008", enabled);
            }
        }

        #endregion
	}
}
