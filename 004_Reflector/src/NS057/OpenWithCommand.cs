using Reflector;
using Reflector.CodeModel;
using Reflector.Images;
using Reflector.NS056;
using Reflector.NS058;
using Reflector.OpenWith;
using Reflector.AssemblyLoading;
using System;
using System.IO;
using System.Windows.Forms;

namespace Reflector.NS057
{
    class OpenWithCommand : OpenCommandItem
    {
        // Fields
        OpenWithConfiguration configuration;

        // Methods
        public OpenWithCommand(IServiceProvider serviceProvider) : base(serviceProvider, "OpenWithCommand")
        {
            this.configuration = new OpenWithConfiguration(serviceProvider);
            this.configuration.Populate();
        }

        internal override void Execute(object sender, EventArgs e)
        {
            UsageTracker.Track("OpenWithCommand");
            FrmOpenWith with = new FrmOpenWith(this.configuration);
            // OK keeps the user's edits by saving them; any other result reloads the
            // configuration, so unsaved edits in the dialog are discarded.
            if (with.ShowDialog() == DialogResult.OK)
            {
                this.configuration.Save();
            }
            else
            {
                this.configuration.Populate();
            }
            NamePair selectedItem = with.GetSelectedItem();
            if (selectedItem != null)
            {
                // Every exported file goes under Reflector\Exports in the user's documents folder;
                // CreateDirectory does nothing when the folder already exists.
                string path = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\Reflector\Exports";
                Directory.CreateDirectory(path);
                string fileName = null;
                IEmbeddedResource resource = this.ActiveItem as IEmbeddedResource;
                if (resource != null)
                {
                    // GetFileName drops any directory part of the resource name, so the file
                    // always lands directly in the exports folder.
                    fileName = Path.Combine(path, Path.GetFileName(resource.Name));
                    this.SaveResource(fileName, resource);
                }
                IModule module = this.ActiveItem as IModule;
                if (module != null)
                {
                    // A module is not copied; the program receives the module's own path with
                    // environment variables expanded.
                    fileName = Environment.ExpandEnvironmentVariables(module.Location);
                }
                // These checks run in sequence, so a later match overwrites any fileName set by an
                // earlier branch.
                if ((this.ActiveItem is IMethodDeclaration) || (this.ActiveItem is IFieldDeclaration) || (this.ActiveItem is IPropertyDeclaration) || (this.ActiveItem is IEventDeclaration) || (this.ActiveItem is ITypeDeclaration))
                {
                    string name;
                    if (this.ActiveItem is ITypeDeclaration)
                    {
                        name = ((ITypeDeclaration)this.ActiveItem).Name;
                    }
                    else
                    {
                        name = ((IMemberDeclaration)this.ActiveItem).Name;
                    }
                    fileName = Path.Combine(path, Path.GetFileName(name + ServiceLocator.GetService<ILanguageManager>(ServiceProvider).ActiveLanguage.FileExtension));
                    using (StreamWriter writer = File.CreateText(fileName))
                    {
                        writer.Write(ServiceLocator.Decompile(ServiceProvider, this.ActiveItem));
                    }
                }
                // When the active item matches none of the cases, fileName stays null and nothing
                // is started.
                if (fileName != null)
                {
                    // The right part of the selected pair is the program to run. The path is
                    // quoted so spaces survive as a single argument, and the file's folder becomes
                    // the working directory.
                    this.StartProcess(this.CreateStartInfo(selectedItem.GetRightPart(), string.Format("\"{0}\"", fileName), Path.GetDirectoryName(fileName)));
                }
            }
        }

        void SaveResource(string fileName, IEmbeddedResource resource)
        {
            // FileMode.Create truncates an existing file of the same name, so a repeated export
            // overwrites the earlier copy.
            using (FileStream stream = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
                stream.Write(resource.Value, 0, resource.Value.Length);
            }
        }
    }
}
