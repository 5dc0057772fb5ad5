/*
 * Shows one assembly resource in the browser tree and handles its commands. SetResource stores the
 * resource in Value and derives the text, image and colour from it; the command methods read it
 * back through GetResource. Saving is offered only for embedded resources and linked file
 * resources, the two kinds SaveResource(string) can write.
 */
namespace Reflector.Application.Browser
{
    using System;
    using System.Drawing;
    using System.IO;
    using System.Windows.Forms;
    using Reflector.CodeModel;
    using Reflector.Common;
    using Reflector.NS013;

    /// <summary>
    /// Tree node for one resource of an assembly. View Resource shows it in the disassembler
    /// window; Save As writes its bytes to a file the user picks.
    /// </summary>
    internal class ResourceBrowserItem : AssemblyBrowserItem
    {
        public IResource GetResource()
        {
            return (IResource) Value;
        }

        public void SetResource(IResource resource)
        {
            Value = resource;
            Text = resource.Name;
            ImageIndex = SelectedImageIndex = ImageIndexResolver.GetResourceImageIndex(resource);
            // Private resources are drawn in the blended colour, like non-public members.
            ForeColor = Color.FromArgb((resource.Visibility == ResourceVisibility.Public) ? ImageIndexResolver.ColorPalette.GetTextColor() : ImageIndexResolver.ColorPalette.GetBlendedColor());
        }

        public override string CommandBar
        {
            get { return "Browser.Resource"; }
        }

        public override void Activate()
        {
            ShowDisassembler();
        }

        public override void Execute(string commandName)
        {
            switch (commandName)
            {
                case "ActiveItem.Copy":
                    XTrace.WriteLog(302u);
                    CopyToClipboard(GetResource().Name);
                    break;
                // View Resource and Show Disassembler do the same thing: both open the resource in
                // the disassembler view.
                case "ActiveItem.ViewResource":
                case "ActiveItem.ShowDisassembler":
                    ShowDisassembler();
                    break;
                case "ActiveItem.SaveResource":
                    SaveResource();
                    break;
                case "ActiveItem.ToggleBookmark":
                    ToggleBookmark();
                    break;
                default:
                    base.Execute(commandName);
                    break;
            }
        }

        public override bool QueryStatus(string commandName)
        {
            switch (commandName)
            {
                case "ActiveItem.Copy":
                case "ActiveItem.ViewResource":
                case "ActiveItem.ShowDisassembler":
                case "ActiveItem.ToggleBookmark":
                    return true;
                case "ActiveItem.SaveResource":
                    // Other resource kinds report Save As as unavailable, which matches
                    // SaveResource(string) writing nothing for them.
                    return (GetResource() is IEmbeddedResource) || (GetResource() is IFileResource);
            }
            return base.QueryStatus(commandName);
        }

        /// <summary>
        /// An embedded resource is written from its bytes; a linked file resource is copied from
        /// beside its module.
        /// </summary>
        private void SaveResource()
        {
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.FileName = GetResource().Name;
                dialog.Filter = "All Files (*.*)|*.*";
                // The owner window comes from the IWindowManager service through an as cast, so a
                // service that is not an IWin32Window gives a null owner. Cancelling the dialog
                // writes nothing.
                if (dialog.ShowDialog(GetService(typeof(IWindowManager)) as IWin32Window) == DialogResult.OK)
                {
                    SaveResource(dialog.FileName);
                }
            }
        }

        internal void SaveResource(string fileName)
        {
            IEmbeddedResource embeddedResource = GetResource() as IEmbeddedResource;
            if (embeddedResource != null)
            {
                // Embedded bytes are tested first and overwrite any existing file at fileName. IO
                // errors are not caught here and reach the caller.
                File.WriteAllBytes(fileName, embeddedResource.Value);
                return;
            }
            IFileResource fileResource = GetResource() as IFileResource;
            if (fileResource != null)
            {
                // The module path may hold environment variables, so it is expanded before its
                // directory is taken. For example, a module at %TEMP%\x\Lib.dll with resource
                // Location data.bin copies from x\data.bin inside the expanded TEMP folder. If the
                // resource Location is rooted, Path.Combine returns it unchanged.
                string directory = Path.GetDirectoryName(Environment.ExpandEnvironmentVariables(fileResource.Module.Location));
                // The last argument lets the copy overwrite an existing target file.
                File.Copy(Path.Combine(directory, fileResource.Location), fileName, true);
            }
        }

        public override void Write(IFormatter formatter, ILanguage language, ILanguageWriterConfiguration configuration)
        {
            language.GetWriter(formatter, configuration).WriteResource(GetResource());
        }
    }
}
