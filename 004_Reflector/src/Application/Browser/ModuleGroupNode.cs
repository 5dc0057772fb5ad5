/*
 * Builds the part of the browser tree under one module lazily. Setting Module fixes the node's
 * text and image, then calls PerformPrepareItem, whose OnPrepareItem adds a blank child so the
 * node shows an expand sign before its real children exist. Later, OnExpandItem adds the
 * References group and the namespace nodes. NestedGroupNode repeats this pattern for the module's
 * references. Execute and QueryStatus name the same four commands, so each command reported as
 * available here is also handled here; any other command goes to the base class.
 */
namespace Reflector.Application.Browser
{
    using System;
    using System.Windows.Forms;
    using Reflector.Browser;
    using Reflector.CodeModel;
    using Reflector.Collections;
    using Reflector.Common;
    using Reflector.NS013;

    /// <summary>
    /// Tree node for one module. Its children, built on first expand, are a References group and
    /// one node per namespace of the module's visible top-level types.
    /// </summary>
    internal class ModuleGroupNode : AssemblyBrowserItem
    {
        public IModule Module
        {
            get { return (IModule) Value; }
            // Value is set first because the Module getter, and so every later step, reads the
            // module back from Value.
            set
            {
                Value = value;
                Text = value.Name;
                ImageIndex = SelectedImageIndex = 153;
                PerformPrepareItem();
            }
        }

        public override string CommandBar
        {
            get { return "Browser.Module"; }
        }

        public override void Activate()
        {
            ShowDisassembler();
        }

        public override void Execute(string commandName)
        {
            switch (commandName)
            {
                // Copy puts only the module's name on the clipboard, not its disassembled text.
                case "ActiveItem.Copy":
                    XTrace.WriteLog(302u);
                    CopyToClipboard(Module.Name);
                    break;
                case "ActiveItem.ShowDisassembler":
                    ShowDisassembler();
                    break;
                case "ActiveItem.ShowAnalyzer":
                    ShowAnalyzer();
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
                case "ActiveItem.ShowDisassembler":
                case "ActiveItem.ShowAnalyzer":
                case "ActiveItem.ToggleBookmark":
                    return true;
            }
            return base.QueryStatus(commandName);
        }

        /// <summary>
        /// Expands the node first, so the namespace nodes exist. The global namespace is named "".
        /// </summary>
        internal NamespaceItem FindNamespaceItem(string namespaceName)
        {
            // A null name is treated as the global namespace. The comparison is ordinal and
            // case-sensitive, and null comes back when no visible type of the module lies in that
            // namespace.
            PerformExpandItem();
            foreach (TreeNode node in Nodes)
            {
                NamespaceItem item = node as NamespaceItem;
                if ((item != null) && (item.Namespace.Name == (namespaceName ?? string.Empty)))
                {
                    return item;
                }
            }
            return null;
        }

        protected override void OnExpandItem(EventArgs e)
        {
            // A module with neither assembly nor module references gets no References node at all,
            // so the first child is not always that group.
            if ((Module.AssemblyReferences.Count != 0) || (Module.ModuleReferences.Count != 0))
            {
                NestedGroupNode references = new NestedGroupNode();
                // The child is attached before its Module is set, so its prepare step runs on a
                // node that is already in the tree. The namespace nodes below follow the same
                // order.
                Nodes.Add(references);
                references.Module = Module;
            }

            // Types hidden by the current visibility setting are dropped before grouping, so a
            // namespace whose types are all hidden gets no node.
            IVisibilityConfiguration visibility = (IVisibilityConfiguration) GetService(typeof(IVisibilityConfiguration));
            TypeDeclarationGroups groups = new TypeDeclarationGroups();
            foreach (ITypeDeclaration typeDeclaration in Module.Types)
            {
                if (NameFormatter.IsVisible(typeDeclaration, visibility))
                {
                    groups.AddTypeDeclaration(typeDeclaration);
                }
            }
            foreach (INamespace namespaceValue in groups)
            {
                NamespaceItem namespaceItem = new NamespaceItem();
                Nodes.Add(namespaceItem);
                namespaceItem.Namespace = namespaceValue;
            }
            base.OnExpandItem(e);
        }

        protected override void OnPrepareItem(EventArgs e)
        {
            // The blank child is added unconditionally, so a module is shown as expandable even if
            // expanding it yields no children.
            Nodes.Add(new AssemblyBrowserItem());
            base.OnPrepareItem(e);
        }

        public override void Write(IFormatter formatter, ILanguage language, ILanguageWriterConfiguration configuration)
        {
            // The active language's writer renders the module itself for the disassembler view.
            language.GetWriter(formatter, configuration).WriteModule(Module);
        }

        /// <summary>
        /// The References group of a module: its assembly references, then its module references.
        /// </summary>
        internal class NestedGroupNode : AssemblyBrowserItem
        {
            public IModule Module
            {
                get { return (IModule) Value; }
                set
                {
                    Value = value;
                    Text = "References";
                    ImageIndex = SelectedImageIndex = 155;
                    PerformPrepareItem();
                }
            }

            protected override void OnExpandItem(EventArgs e)
            {
                // Each reference item is given the module whose reference list it came from, after
                // its reference has been set.
                foreach (IAssemblyReference assemblyReference in Module.AssemblyReferences)
                {
                    AssemblyReferenceItem item = new AssemblyReferenceItem();
                    Nodes.Add(item);
                    item.SetAssemblyReference(assemblyReference);
                    item.Module = Module;
                }
                foreach (IModuleReference moduleReference in Module.ModuleReferences)
                {
                    ModuleReferenceItem item = new ModuleReferenceItem();
                    Nodes.Add(item);
                    item.SetModuleReference(moduleReference);
                    item.Module = Module;
                }
                base.OnExpandItem(e);
            }

            protected override void OnPrepareItem(EventArgs e)
            {
                Nodes.Add(new AssemblyBrowserItem());
                base.OnPrepareItem(e);
            }
        }
    }
}
