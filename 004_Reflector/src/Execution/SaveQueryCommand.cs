/*
 * Shows a save dialog seeded with the owner form's current query and restricted by
 * ConfigureMenuOnly. The edited query is passed to the owner's Save only when the dialog closes
 * with OK.
 */
using System.Windows.Forms;
using Reflector.NS058;
using Reflector.NS064;

namespace Reflector.Execution
{
    class SaveQueryCommand : QueryCommandBase
    {
        public SaveQueryCommand(FrmQuery owner, ICommandBarButton[] buttons)
            : base(owner, buttons)
        { }

        public override void Run()
        {
            FrmSaveQuery dialog = new FrmSaveQuery(this.Owner.GetQuery());
            dialog.ConfigureMenuOnly();
            if (dialog.ShowDialog() == DialogResult.OK)
                this.Owner.Save(dialog.GetQuery());
        }
    }
}
