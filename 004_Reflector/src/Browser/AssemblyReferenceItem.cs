/*
 * Tree node for one assembly reference. When expanded, it resolves the referenced assembly and
 * adds a child node for each reference of each of its modules, so the tree follows references from
 * assembly to assembly. A check against the ancestors stops expansion when the same reference
 * already appears higher up. The node also handles the Copy and GoToAssembly commands and writes
 * the reference through the active language writer.
 */
using Reflector;
using System;
using Reflector.CodeModel;
using Reflector.Application.Browser;
using System.Windows.Forms;
namespace Reflector.Browser
{
    class AssemblyReferenceItem : AssemblyBrowserItem
    {
        /// <summary>
        /// Passed unchanged from parent to child nodes during expansion.
        /// </summary>
        IModule module;
        public IAssemblyReference GetAssemblyReference()
        {
            return (IAssemblyReference)this.Value;
        }
        /// <summary>
        /// Stores the reference as the node's Value, which GetAssemblyReference casts back, then
        /// runs the node's preparation.
        /// </summary>
        public void SetAssemblyReference(IAssemblyReference assembly)
        {
            this.Value = assembly;
            this.ImageIndex = this.SelectedImageIndex = 152;
            this.Text = assembly.Name;
            this.PerformPrepareItem();
        }
        public override void Activate()
        {
            Reflector.NS013.XTrace.WriteLog(305u);
            IAssemblyBrowser assemblyBrowser = (IAssemblyBrowser)this.GetService(typeof(IAssemblyBrowser));
            assemblyBrowser.ActiveItem = this.GetAssemblyReference();
        }

        protected override void OnExpandItem(EventArgs e)
        {
            // Walks up through ancestor nodes of this class. If any of them holds an equal
            // reference, the node gets no children and the base expansion is skipped, which stops
            // assemblies that reference each other from expanding forever.
            for (AssemblyReferenceItem current = this.Parent as AssemblyReferenceItem; current != null; current = current.Parent as AssemblyReferenceItem)
            {
                if (this.GetAssemblyReference().Equals(current.GetAssemblyReference()))
                {
                    return;
                }
            }
            try
            {
                // A null result from Resolve is shown as an error child rather than as an empty
                // node.
                IAssembly assembly = this.GetAssemblyReference().Resolve();
                if (assembly != null)
                {
                    foreach (IModule module in assembly.Modules)
                    {
                        foreach (IAssemblyReference reference in module.AssemblyReferences)
                        {
                            AssemblyReferenceItem item = new AssemblyReferenceItem();
                            this.Nodes.Add(item);
                            item.SetAssemblyReference(reference);
                            // Children take this node's Module value, not the module whose
                            // references they came from.
                            item.Module = this.Module;
                        }
                    }
                }
                else
                {
                    ErrorItem errorItem = new ErrorItem();
                    errorItem.SetMessage("Unable to resolve assembly reference.");
                    this.Nodes.Add(errorItem);
                }
            }
            catch (NullReferenceException exception)
            {
                // A NullReferenceException during resolution or listing becomes an error child
                // showing its message; other exceptions are not caught here.
                ErrorItem errorItem = new ErrorItem();
                errorItem.SetMessage(exception.Message);
                this.Nodes.Add(errorItem);
            }
            base.OnExpandItem(e);
        }

        protected override void OnPrepareItem(EventArgs e)
        {
            // Adds an empty child before the base preparation, so the node has a child before it
            // is first expanded.
            this.Nodes.Add(new AssemblyBrowserItem());
            base.OnPrepareItem(e);
        }

        /// <summary>
        /// Copy and GoToAssembly are always enabled for this node; other commands fall back to the
        /// base item.
        /// </summary>
        public override bool QueryStatus(string command)
        {
            switch (command)
            {
                case "ActiveItem.Copy":
                case "ActiveItem.GoToAssembly":
                    return true;
            }
            return base.QueryStatus(command);
        }

        public override void Execute(string command)
        {
            switch (command)
            {
                case "ActiveItem.Copy":
                    this.CopyToClipboard(this.GetAssemblyReference().ToString());
                    break;
                case "ActiveItem.GoToAssembly":
                    this.Activate();
                    break;
                default:
                    base.Execute(command);
                    break;
            }
        }

        public override string CommandBar
        {
            get { return @"Browser.AssemblyReference"; }
        }       

        public override void Write(IFormatter formatter, ILanguage language, ILanguageWriterConfiguration configuration)
        {
            language.GetWriter(formatter, configuration).WriteAssemblyReference(this.GetAssemblyReference());
        }

        public IModule Module { get { return this.module; } set { this.module = value; } }
    }
}
