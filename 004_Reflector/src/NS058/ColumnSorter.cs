/*
 * Compares two list view rows for a ListView sort: SetSortColumn and SetSortOrder choose the
 * column and the direction beforehand, and each Compare call reads them, so a change takes effect
 * at the next sort.
 */
using System.Collections;
using System.Windows.Forms;

namespace Reflector.NS058
{
    /// <summary>
    /// Orders list view rows by the text of one column; SortOrder.None leaves them unsorted.
    /// </summary>
    internal class ColumnSorter : IComparer
    {
        private int sortColumn;
        private SortOrder sortOrder = SortOrder.None;

        public int Compare(object x, object y)
        {
            if (this.sortOrder == SortOrder.None)
            {
                return 0;
            }
            // The comparison ignores case, so with Ascending "apple" comes before "Banana", and
            // Descending flips the sign; the sort column must exist in both rows or SubItems
            // throws.
            int result = string.Compare(((ListViewItem)x).SubItems[this.sortColumn].Text, ((ListViewItem)y).SubItems[this.sortColumn].Text, true);
            return (this.sortOrder == SortOrder.Ascending) ? result : -result;
        }

        public int GetSortColumn()
        {
            return this.sortColumn;
        }

        public void SetSortColumn(int column)
        {
            this.sortColumn = column;
        }

        public SortOrder GetSortOrder()
        {
            return this.sortOrder;
        }

        public void SetSortOrder(SortOrder order)
        {
            this.sortOrder = order;
        }
    }
}
