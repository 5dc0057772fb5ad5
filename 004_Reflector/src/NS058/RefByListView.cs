/*
 * A one-column details list of assemblies that sorts by a clicked column and navigates on
 * double-click. AddAssembly gives each row the assembly's display text, a fixed icon from the
 * browser image list, and a CodeIdentifier in its Tag. Double-clicking sends the selected row's
 * identifier to CommandSender.Select. Clicking the current sort column toggles between ascending
 * and descending order. Clicking any other column sorts it ascending.
 */
using System.Windows.Forms;
using Reflector;
using Reflector.CodeModel;
using Reflector.Common;
using Reflector.ImageIndexing;
using Reflector.Review.Data;

namespace Reflector.NS058
{
    internal class RefByListView : ListView
    {
        /// <summary>
        /// Holds the sort column and order; OnColumnClick changes them and then calls Sort.
        /// </summary>
        private ColumnSorter itemComparer = new ColumnSorter();

        public RefByListView()
        {
            ColumnHeader[] columnHeaders = new ColumnHeader[]
			{
				new ColumnHeader()
			};
            columnHeaders[0].Text = "Name";
            // A width of -2 lets the column size itself to fit its header.
            columnHeaders[0].Width = -2;
            Columns.AddRange(columnHeaders);
            Dock = DockStyle.Fill;
            View = View.Details;
            MultiSelect = false;
            FullRowSelect = true;
            HideSelection = false;
            AllowColumnReorder = true;
            SmallImageList = BrowserImages.CreateImageList();
            // With this sorter set, rows are ordered by ColumnSorter whenever Sort runs.
            ListViewItemSorter = itemComparer;
        }

        public void ClearEntries()
        {
            SelectedItems.Clear();
            Items.Clear();
        }

        public void AddAssembly(IAssembly assembly)
        {
            if (assembly == null)
            {
                throw new System.ArgumentNullException("assembly");
            }
            // The row keeps an identifier built from the assembly rather than the assembly itself.
            CodeIdentifier identifier = new CodeIdentifier(assembly);
            ListViewItem item = new ListViewItem(assembly.ToString());
            item.Tag = identifier;
            item.ImageIndex = 151;
            Items.Add(item);
        }

        protected override void OnColumnClick(ColumnClickEventArgs e)
        {
            base.OnColumnClick(e);
            if (e.Column == this.itemComparer.GetSortColumn())
            {
                if (this.itemComparer.GetSortOrder() == SortOrder.Ascending)
                {
                    this.itemComparer.SetSortOrder(SortOrder.Descending);
                }
                else
                {
                    this.itemComparer.SetSortOrder(SortOrder.Ascending);
                }
            }
            else
            {
                this.itemComparer.SetSortColumn(e.Column);
                // A newly chosen column always starts in ascending order.
                this.itemComparer.SetSortOrder(SortOrder.Ascending);
            }
            Sort();
        }

        protected override void OnDoubleClick(System.EventArgs e)
        {
            // MultiSelect is off, so at most one row is selected and only the first one is used.
            if (this.SelectedItems.Count > 0)
            {
                CodeIdentifier identifier = SelectedItems[0].Tag as CodeIdentifier;
                new CommandSender().Select(identifier.Identifier);
            }
        }
    }
}
