/*
 * Banner strip docked at the bottom, with an icon, a caption and a button. The button raises the
 * closed event for handlers added through AddClosed. Close hides the banner and records that in
 * the current user's registry key, and the constructor reads that record to decide whether a new
 * banner starts visible.
 */
namespace Reflector.Documentation
{
    using System;
    using System.Drawing;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Windows.Forms;
    using Microsoft.Win32;
    using Reflector.Common;
    using Reflector.NS040;

    sealed class ProBannerPanel : Control
    {
        EventHandler closed;

        public ProBannerPanel()
        {
            this.BackColor = Color.Khaki;
            this.Dock = DockStyle.Bottom;
            this.Size = new Size(400, 40);

            Label icon = new Label();
            icon.Location = new Point(8, 8);
            icon.Size = new Size(24, 24);
            icon.AutoSize = false;
            // Reads the icon from a manifest resource of the assembly that defines BrowserImages.
            icon.Image = new Bitmap(typeof(BrowserImages).Assembly.GetManifestResourceStream("Reflector.Application.UserInterface.about.png"));

            Label caption = new Label();
            caption.Location = new Point(40, 4);
            
            caption.Text = "Step through this assembly in the Visual Studio debugger using .NET Reflector VSPro";
            caption.Size = new Size(240, 50);
            caption.Anchor = AnchorStyles.Top | AnchorStyles.Left  |AnchorStyles.Right;

            Button close = new Button();
            close.Anchor = AnchorStyles.Top | AnchorStyles.Right ;
            // With the initial width of 400 the button sits at x 276; the right anchor keeps it at
            // the same distance from the right edge when the banner resizes.
            close.Location = new Point(this.Width - 124, 4);
            close.Size = new Size(120, 32);
            

			close.Text = "Install VS add-in";
            close.FlatStyle = FlatStyle.System;
            // A click only raises the closed event; hiding is left to Close.
            close.Click += new EventHandler(OnAddInClick);
            this.Controls.Add(icon);
            this.Controls.Add(close);
            this.Controls.Add(caption);

            // CreateSubKey opens the key, creating it if it does not exist.
            RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPaths.GetRegistryKeyPath());
            object value = key.GetValue("ProBannerClosed");
            // Shown unless the stored value is the integer 2; a missing value, or one of another
            // type, keeps the banner visible.
            this.Visible = (value == null) || !(value is int) || ((int)value != 2);

        }
        public void Close()
        {
            RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPaths.GetRegistryKeyPath());
            // Writes 2, the value the constructor tests for.
            key.SetValue("ProBannerClosed", 2);
            this.Visible = false;
        }

        private void OnAddInClick(object sender, EventArgs e)
        {  
            this.OnClosed( EventArgs.Empty);
        }

        /// <summary>
        /// Synchronized locks on the instance, so concurrent AddClosed calls do not lose handlers.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AddClosed(EventHandler handler)
        {
            this.closed += handler;
        }

        private void OnClosed(EventArgs e)
        {
            // Copies the delegate to a local before the null test, so the check and the call use
            // the same handler list.
            EventHandler handler = this.closed;
            if (handler != null)
            {
                handler(this, e);
            }
        }
    }
}
