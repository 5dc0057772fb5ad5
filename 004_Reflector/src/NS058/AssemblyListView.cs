using System.Windows.Forms;
using Reflector.CodeModel;
using Reflector.Common;

namespace Reflector.NS058
{
    /// <summary>
    /// List of code items (IdentifierListItem rows) that resolves its identifiers against
    /// AssemblyManager.
    /// </summary>
    internal class AssemblyListView : ListView
    {
        public AssemblyListView()
        {
            this.Columns.Add("Name", -2);
            this.Dock = DockStyle.Fill;
            this.View = View.Details;
            this.FullRowSelect = true;
            this.HideSelection = false;
            this.SmallImageList = BrowserImages.CreateImageList();
        }

        public IAssemblyManager AssemblyManager { get; set; }
    }
}
