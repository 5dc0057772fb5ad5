/*
 * Builds a namespace's tree node and its type children lazily. Setting Namespace stores it in
 * Value, sets the text and image, then prepares the node. OnPrepareItem adds a blank child only
 * when the namespace has types, and OnExpandItem adds one node per type, sorted by display text.
 * AddTypes lets the same node take in types from other assemblies by adding them to the shared
 * Namespace.Types, which both hooks read.
 */
namespace Reflector.Application.Browser
{
    using System;
    using System.Collections;
    using System.Windows.Forms;
    using Reflector.Browser;
    using Reflector.CodeModel;
    using Reflector.Common;
    using Reflector.NS013;

    /// <summary>
    /// Tree node for a namespace; its children are the namespace's types sorted by their shown
    /// name, built on expand. The global namespace is shown as "-".
    /// </summary>
    internal class NamespaceItem : AssemblyBrowserItem
    {
        public INamespace Namespace
        {
            get { return (INamespace) Value; }
            set
            {
                Value = value;
                // An empty name marks the global namespace, shown as "-" so its node is not blank;
                // Copy still copies the empty name.
                Text = (value.Name.Length == 0) ? "-" : value.Name;
                ImageIndex = SelectedImageIndex = 1;
                // This call must come after Value is set, because OnPrepareItem reads
                // Namespace.Types.
                PerformPrepareItem();
            }
        }

        public override string CommandBar
        {
            get { return "Browser.Namespace"; }
        }

        public override void Activate()
        {
            ShowDisassembler();
        }

        /// <summary>
        /// Merges the types of the same namespace from another assembly and rebuilds the children.
        /// </summary>
        public void AddTypes(ITypeDeclarationCollection types)
        {
            foreach (ITypeDeclaration typeDeclaration in types)
            {
                // The types go into the namespace object itself before the node is collapsed and
                // prepared again, since both hooks read that collection.
                Namespace.Types.Add(typeDeclaration);
            }
            Collapse();
            PerformPrepareItem();
        }

        internal TypeDeclarationItem FindTypeItem(ITypeDeclaration typeDeclaration)
        {
            PerformExpandItem();
            foreach (TreeNode node in Nodes)
            {
                TypeDeclarationItem item = node as TypeDeclarationItem;
                // Items are matched with the declaration's Equals, so the caller's object must
                // compare equal to the one the item was built from; null is returned when no child
                // matches.
                if ((item != null) && typeDeclaration.Equals(item.GetTypeDeclaration()))
                {
                    return item;
                }
            }
            return null;
        }

        public override void Execute(string commandName)
        {
            switch (commandName)
            {
                case "ActiveItem.Copy":
                    XTrace.WriteLog(302u);
                    CopyToClipboard(Namespace.Name);
                    break;
                case "ActiveItem.ShowDisassembler":
                    ShowDisassembler();
                    break;
                case "ActiveItem.ShowAnalyzer":
                    ShowAnalyzer();
                    break;
                case "ActiveItem.SearchMsdn":
                    new MsdnHelpCommand(Namespace).OpenHelp();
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
                    return true;
                case "ActiveItem.SearchMsdn":
                    // Search MSDN is enabled only when the help command built for this namespace
                    // reports that it can run.
                    return new MsdnHelpCommand(Namespace).Enabled;
            }
            return base.QueryStatus(commandName);
        }

        protected override void OnExpandItem(EventArgs e)
        {
            ArrayList items = new ArrayList();
            foreach (ITypeDeclaration typeDeclaration in Namespace.Types)
            {
                TypeDeclarationItem item = new TypeDeclarationItem();
                item.SetTypeDeclaration(typeDeclaration);
                items.Add(item);
            }
            // All nodes are sorted by Text first and then added with a single AddRange.
            // String.CompareTo follows the current culture, so "alpha", "Beta", "Zeta" sort in
            // that order rather than the ordinal order "Beta", "Zeta", "alpha".
            items.Sort(new TextComparer());
            TreeNode[] nodes = new TreeNode[items.Count];
            items.CopyTo(nodes, 0);
            Nodes.AddRange(nodes);
            base.OnExpandItem(e);
        }

        protected override void OnPrepareItem(EventArgs e)
        {
            // An empty namespace gets no blank child, so it shows no expand sign.
            if (Namespace.Types.Count != 0)
            {
                Nodes.Add(new AssemblyBrowserItem());
            }
            base.OnPrepareItem(e);
        }

        public override void Write(IFormatter formatter, ILanguage language, ILanguageWriterConfiguration configuration)
        {
            language.GetWriter(formatter, configuration).WriteNamespace(Namespace);
        }

        private class TextComparer : IComparer
        {
            public int Compare(object x, object y)
            {
                return ((TreeNode) x).Text.CompareTo(((TreeNode) y).Text);
            }
        }
    }
}
