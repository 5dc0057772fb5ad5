namespace Reflector.NS057
{
    using Reflector.CodeModel;
    using Reflector.Images;
    using Reflector.NS056;
    using Reflector.NS058;
    using System;
    using System.Windows.Forms;

    /// <summary>
    /// Asks for the old and new version of the selected assembly reference and copies the
    /// bindingRedirect configuration text to the clipboard.
    /// </summary>
    internal class BindingRedirect : AssemblyCommandItem
    {
        public BindingRedirect(IServiceProvider provider) : base(provider, "BindingRedirect")
        {
        }

        internal override void HandleClick(object sender, EventArgs e)
        {
            UsageTracker.Track("BindingRedirect");
            IAssemblyReference reference = this.ActiveItem as IAssemblyReference;
            if (reference != null)
            {
                using (FrmVersion form = new FrmVersion(reference))
                {
                    if (form.ShowDialog() == DialogResult.OK)
                    {
                        Clipboard.SetDataObject(form.BuildBindingRedirect(), true);
                    }
                }
            }
        }
    }
}
