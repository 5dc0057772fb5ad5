/*
 * A command that exports the selected embedded resource as a .resx file under the user's
 * Documents\Reflector\Resources folder. It then opens the file with the devenv.exe at a fixed path
 * under the program files folder; that path is built once, in the constructor. The
 * Browser.Resource bar entry is shown only for resources whose name ends in .resources, and only
 * when that devenv.exe exists.
 */
namespace Reflector.NS057
{
    using Reflector;
    using Reflector.CodeModel;
    using Reflector.Images;
    using Reflector.NS056;
    using Reflector.NS060;
    using Reflector.PowerCommands.Common;
    using System;
    using System.Diagnostics;
    using System.IO;

    internal class OpenAsResxInVS2010 : OpenCommandItem
    {
        private readonly FileChecker devenvChecker;
        private readonly string devenvPath;

        public OpenAsResxInVS2010(IServiceProvider provider) : base(provider, "OpenAsResxInVS2010")
        {
            this.devenvPath = string.Format(@"{0}\Microsoft Visual Studio 10.0\Common7\IDE\devenv.exe", Config.ProgramFilesPath());
            this.devenvChecker = new FileChecker(this.devenvPath);
            return;
        }

        internal override void HandleClick(object sender, EventArgs e)
        {
            UsageTracker.Track("OpenAsResxInVS2010");
            IEmbeddedResource resource = this.ActiveItem as IEmbeddedResource;
            if (resource != null)
            {
                string folder = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\Reflector\Resources";
                Directory.CreateDirectory(folder);
                // Only the file name part of the resource name is kept, and .resx is appended. For
                // example, "App.Strings.resources" becomes "App.Strings.resources.resx".
                string filePath = Path.Combine(folder, Path.GetFileName(resource.Name)) + ".resx";
                IOHelper.SaveResourceAsResx(filePath, resource);
                // The path is quoted so that spaces in the Documents folder stay in one argument.
                ProcessStartInfo startInfo = base.CreateStartInfo(this.devenvPath, string.Format("\"{0}\"", filePath), Path.GetDirectoryName(filePath));
                base.StartProcess(startInfo);
            }
        }

        protected override void OnActiveItemChanged()
        {
            IResource resource = this.ActiveItem as IResource;
            if (resource != null)
            {
                // A selection that is not a resource leaves the entry's visibility unchanged. An
                // IResource that is not embedded can still show the entry, but HandleClick then
                // does nothing for it.
                bool visible = (Path.GetExtension(resource.Name) == ".resources") && this.devenvChecker.Exists();
                base.GetCommandBar().SetVisible("Browser.Resource", "Open in VS2010", visible);
            }
        }
    }
}
