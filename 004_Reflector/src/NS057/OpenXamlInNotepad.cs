/*
 * A command that lists the .xaml entries of a selected .resources embedded resource as buttons
 * under an "Open Xaml in Notepad" bar entry. On a click it saves the chosen entry to the user's
 * Documents\Reflector\Resources folder and opens it in Notepad. OnActiveItemChanged reads the
 * resource with ResourceReader, rebuilds the buttons each time, and hides the entry when it finds
 * no XAML entries. Every button is wired back to HandleClick, which takes the entry name from the
 * clicked item's Text.
 */
namespace Reflector.NS057
{
    using Reflector;
    using Reflector.CodeModel;
    using Reflector.Images;
    using Reflector.NS056;
    using Reflector.PowerCommands.Common;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Resources;

    internal class OpenXamlInNotepad : OpenCommandItem
    {
        public OpenXamlInNotepad(IServiceProvider provider) : base(provider, "OpenXamlInNotepad")
        {
            return;
        }

        internal override void HandleClick(object sender, EventArgs e)
        {
            UsageTracker.Track("OpenXamlInNotepad");
            // The sender must be an ICommandBarItem. Its Text is the entry name that
            // OnActiveItemChanged gave the button.
            string resourceName = ((ICommandBarItem) sender).Text;
            IEmbeddedResource resource = this.ActiveItem as IEmbeddedResource;
            if (resource != null)
            {
                string folder = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\Reflector\Resources";
                Directory.CreateDirectory(folder);
                // Only the file name of the entry is kept; for example, "themes/generic.xaml" is
                // saved as generic.xaml.
                string filePath = Path.Combine(folder, Path.GetFileName(resourceName));
                IOHelper.SaveEmbeddedStreamResource(resourceName, filePath, resource);
                // string.Format with no placeholder returns "Notepad.exe" unchanged, so the launch
                // relies on the normal search for executables.
                ProcessStartInfo startInfo = base.CreateStartInfo(string.Format("Notepad.exe", Config.ProgramFilesPath()), string.Format("\"{0}\"", filePath), Path.GetDirectoryName(filePath));
                base.StartProcess(startInfo);
            }
        }

        private bool CollectXamlNames(IEmbeddedResource resource, ref List<string> names)
        {
            using (MemoryStream stream = new MemoryStream(resource.Value))
            {
                ResourceReader reader = new ResourceReader(stream);
                try
                {
                    IDictionaryEnumerator enumerator = reader.GetEnumerator();
                    while (enumerator.MoveNext())
                    {
                        // The extension check is case-sensitive, so an entry ending in .XAML is
                        // not collected.
                        if (Path.GetExtension(enumerator.Key.ToString()) == ".xaml")
                        {
                            names.Add(enumerator.Key.ToString());
                        }
                    }
                }
                finally
                {
                    reader.Close();
                }
            }
            // Names are appended to the list, not put in place of it, so the caller passes a fresh
            // list.
            return (names.Count > 0);
        }

        protected override void OnActiveItemChanged()
        {
            IEmbeddedResource resource = this.ActiveItem as IEmbeddedResource;
            if (resource != null)
            {
                List<string> names = new List<string>();
                if (Path.GetExtension(resource.Name) == ".resources" && this.CollectXamlNames(resource, ref names))
                {
                    base.GetCommandBar().SetVisible("Browser.Resource", "Open Xaml in Notepad", true);
                    // The old buttons are cleared before the new names are added, so entries from
                    // an earlier resource do not remain.
                    base.GetCommandBar().ClearItems("Open Xaml in Notepad");
                    base.GetCommandBar().AddButtons("Open Xaml in Notepad", names, new EventHandler(this.HandleClick));
                    return;
                }
                // Reached for resources not named .resources and for resources with no XAML entry.
                base.GetCommandBar().SetVisible("Browser.Resource", "Open Xaml in Notepad", false);
                base.GetCommandBar().ClearItems("Open Xaml in Notepad");
            }
        }
    }
}
