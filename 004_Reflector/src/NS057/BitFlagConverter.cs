/*
 * A command that opens the BitFlagConverter tool window. Its "Bit Flag Converter" bar entry is
 * enabled only while the browser selection is a type declaration that TypeDeclarationFilter
 * accepts.
 */
namespace Reflector.NS057
{
    using Reflector;
    using Reflector.CodeModel;
    using Reflector.Images;
    using Reflector.NS056;
    using Reflector.AssemblyLoading;
    using System;

    internal class BitFlagConverter : AssemblyCommandItem
    {
        public BitFlagConverter(IServiceProvider provider) : base(provider, "BitFlagConverter")
        {
            return;
        }

        private IWindowManager GetWindowManager()
        {
            // Uses the static provider that all commands share, not a provider of its own.
            IWindowManager windowManager = ServiceLocator.GetService<IWindowManager>(CommandItem.ServiceProvider);
            return windowManager;
        }

        internal override void HandleClick(object sender, EventArgs e)
        {
            UsageTracker.Track("BitFlagConverter");
            ToolWindowLauncher.Show(this.GetWindowManager(), "BitFlagConverter");
            return;
        }

        protected override void OnActiveItemChanged()
        {
            ITypeDeclaration declaration = this.ActiveItem as ITypeDeclaration;
            // Any selection that is not a type declaration, including null, disables the entry.
            bool enabled = declaration != null && TypeDeclarationFilter.IsSupported(declaration);
            base.GetCommandBar().SetEnabled("Bit Flag Converter", enabled);
        }
    }
}
