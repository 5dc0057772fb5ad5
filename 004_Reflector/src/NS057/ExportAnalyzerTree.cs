/*
 * A command that writes the analyzer window's tree to a text file, one node's FullPath per line,
 * parents before their children. A node with empty text is skipped along with its subtree. So is a
 * category node whose label contains one of the listed prefixes but which has no real children.
 * The text is built before the save dialog appears, and nothing is written if the user cancels.
 */
namespace Reflector.NS057
{
    using Reflector;
    using Reflector.Images;
    using Reflector.NS056;
    using Reflector.AssemblyLoading;
    using System;
    using System.IO;
    using System.Text;
    using System.Windows.Forms;

    internal class ExportAnalyzerTree : CommandItem
    {
        private string[] categoryPrefixes;

        public ExportAnalyzerTree(IServiceProvider provider) : base(provider, "ExportAnalyzerTree")
        {
            // A prefix can match anywhere in a label. The trailing space in "Used " means a label
            // such as "Used By" matches, while "UsedBy" does not.
            string[] prefixes = new string[] { "Depends On", "P/Invoke Imports", "Used ", "Exposed ", "Instantiated " };
            this.categoryPrefixes = prefixes;
            return;
        }

        internal override void HandleClick(object sender, EventArgs e)
        {
            UsageTracker.Track("ExportAnalyzerTree");
            IWindowManager windowManager = ServiceLocator.GetService<IWindowManager>(CommandItem.ServiceProvider);
            IWindow window = windowManager.Windows["AnalyzerWindow"];
            // Only the first control of the analyzer window is checked; if it is not a TreeView,
            // the command does nothing.
            TreeView treeView = window.Content.Controls[0] as TreeView;
            if (treeView != null)
            {
                StringBuilder builder = new StringBuilder();
                foreach (TreeNode node in treeView.Nodes)
                {
                    this.AppendNode(node, builder);
                }
                SaveFileDialog dialog = new SaveFileDialog();
                dialog.AddExtension = true;
                dialog.DefaultExt = ".txt";
                dialog.Filter = "Text files (*.txt)|*.txt";
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    File.WriteAllText(dialog.FileName, builder.ToString());
                }
            }
        }

        private bool IsEmptyCategoryNode(TreeNode node)
        {
            // A single child with empty text counts as no children. So a "Used By" node whose only
            // child is blank is treated as an empty category.
            if (node.Nodes.Count == 0 || (node.Nodes.Count == 1 && node.Nodes[0].Text == string.Empty))
            {
                foreach (string prefix in this.categoryPrefixes)
                {
                    if (node.Text.IndexOf(prefix) >= 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private void AppendNode(TreeNode node, StringBuilder builder)
        {
            // Skipping a node skips its whole subtree, because children are visited only inside
            // this branch.
            if (node.Text != string.Empty && !this.IsEmptyCategoryNode(node))
            {
                builder.Append(node.FullPath);
                builder.Append(Environment.NewLine);
                foreach (TreeNode child in node.Nodes)
                {
                    this.AppendNode(child, builder);
                }
            }
        }
    }
}
