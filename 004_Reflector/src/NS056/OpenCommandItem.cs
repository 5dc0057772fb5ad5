/*
 * A command base for actions that open a module's file in an external program. When the browser
 * selection is an IModule, it expands environment variables in the module's Location, stores the
 * full path and its directory, and then calls OnModuleChanged. Subclasses build a ProcessStartInfo
 * with CreateStartInfo or a FormatStartInfo overload and launch it with StartProcess. A selection
 * that is not a module leaves the earlier path and directory in place.
 */
namespace Reflector.NS056
{
    using Reflector;
    using Reflector.CodeModel;
    using System;
    using System.Diagnostics;
    using System.IO;

    internal abstract class OpenCommandItem : AssemblyCommandItem
    {
        private string modulePath;
        private string moduleDirectory;

        public OpenCommandItem(IServiceProvider provider, string name) : base(provider, name)
        {
            return;
        }

        protected virtual void OnModuleChanged()
        {
            return;
        }

        public string GetModulePath()
        {
            string path = this.modulePath;
            return path;
        }

        private void SetModulePath(string path)
        {
            this.modulePath = path;
            return;
        }

        public string GetModuleDirectory()
        {
            string directory = this.moduleDirectory;
            return directory;
        }

        private void SetModuleDirectory(string directory)
        {
            this.moduleDirectory = directory;
            return;
        }

        protected ProcessStartInfo FormatStartInfo(string fileName, string argumentFormat, string workingDirectory)
        {
            // The {0} in argumentFormat receives the working directory. For example, the format
            // "/dir:{0}" with C:\Mods gives "/dir:C:\Mods".
            ProcessStartInfo startInfo = this.CreateStartInfo(fileName, string.Format(argumentFormat, workingDirectory), workingDirectory);
            return startInfo;
        }

        protected ProcessStartInfo FormatStartInfo(string fileName, string argumentFormat, string workingDirectory, string argument)
        {
            // Here {0} is the working directory and {1} the extra argument. Quotes around a path
            // that contains spaces have to be written into the format.
            ProcessStartInfo startInfo = this.CreateStartInfo(fileName, string.Format(argumentFormat, workingDirectory, argument), workingDirectory);
            return startInfo;
        }

        protected ProcessStartInfo CreateStartInfo(string fileName, string arguments, string workingDirectory)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.Arguments = arguments;
            startInfo.FileName = fileName;
            startInfo.WorkingDirectory = workingDirectory;
            return startInfo;
        }

        protected void StartProcess(ProcessStartInfo startInfo)
        {
            Process process = new Process();
            process.StartInfo = startInfo;
            // Errors from Start, such as a missing executable, propagate to the caller.
            process.Start();
            return;
        }

        protected override void OnActiveItemChanged()
        {
            IModule module = this.AssemblyBrowser.ActiveItem as IModule;
            if (module != null)
            {
                this.SetModulePath(Environment.ExpandEnvironmentVariables(module.Location));
                // The directory comes from the expanded path, so a Location such as
                // %SystemRoot%\x.dll gives the real folder.
                this.SetModuleDirectory(Path.GetDirectoryName(Environment.ExpandEnvironmentVariables(module.Location)));
                this.OnModuleChanged();
            }
        }
    }
}
