/*
 * A base for menu commands. Each instance carries a name, display text, image name, key binding
 * and enabled and visible flags, plus a CommandConfig. Whenever the config raises a property
 * change, Enabled is looked up again by the command's Text and pushed to the assigned MenuBuilder.
 * The service provider is a static field that every constructor overwrites, so all commands share
 * the provider passed in last. A click runs Execute, then HandleClick, then OnInvoke, then
 * OnCommandExecuted; each default passes on to the next, and the last one does nothing.
 */
namespace Reflector.NS056
{
    using Reflector;
    using Reflector.Images;
    using Reflector.OpenWith;
    using Reflector.AssemblyLoading;
    using Reflector.CommandBars;
    using System;
    using System.ComponentModel;
    using System.Windows.Forms;

    internal abstract class CommandItem
    {
        private CommandConfig config;
        /// <summary>
        /// This field is static, so every command shares it and each new command replaces it.
        /// </summary>
        private static IServiceProvider serviceProvider;
        private string name;
        private string imageName;
        private string text;
        private bool visible;
        private bool enabled;
        private Keys keyBinding;
        private MenuBuilder commandBar;

        public CommandItem(IServiceProvider provider, string name)
        {
            SetServiceProvider(provider);
            this.Name = name;
            this.KeyBinding = Keys.None;
            // The config is built from the static ServiceProvider set two lines above, so that
            // assignment must come first.
            this.config = new CommandConfig(ServiceProvider);
            this.config.AddPropertyChangedHandler(new PropertyChangedEventHandler(this.OnConfigPropertyChanged));
            return;
        }

        private static void SetServiceProvider(IServiceProvider provider)
        {
            serviceProvider = provider;
            return;
        }

        private void OnConfigPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            this.RefreshState();
            return;
        }

        internal void RefreshState()
        {
            // Enabled is looked up by Text, not by Name, so a command whose Text is still unset
            // asks the config with null.
            this.Enabled = this.config.IsEnabled(this.Text);
            this.UpdateCommandBar();
            return;
        }

        /// <summary>
        /// Bar visibility follows Enabled. GetCommandBar returns null until SetCommandBar has been
        /// called, so the builder must be assigned before the config raises a change.
        /// </summary>
        protected virtual void UpdateCommandBar()
        {
            this.GetCommandBar().SetVisible(this.Text, this.Enabled);
            return;
        }

        internal MenuBuilder GetCommandBar()
        {
            MenuBuilder builder = this.commandBar;
            return builder;
        }

        internal void SetCommandBar(MenuBuilder builder)
        {
            this.commandBar = builder;
            return;
        }

        /// <summary>
        /// Click handlers are bound to Execute; a command overrides one link of the chain
        /// Execute, HandleClick, OnInvoke, OnCommandExecuted.
        /// </summary>
        internal virtual void Execute(object sender, EventArgs e)
        {
            this.HandleClick(sender, e);
        }

        internal virtual void HandleClick(object sender, EventArgs e)
        {
            this.OnInvoke(sender, e);
        }

        internal virtual void OnInvoke(object sender, EventArgs e)
        {
            this.OnCommandExecuted(sender, e);
        }

        internal virtual void OnCommandExecuted(object sender, EventArgs e)
        {
        }

        protected CommandConfig Config
        {
            get
            {
                return this.config;
            }
        }

        public bool Enabled
        {
            get
            {
                return this.enabled;
            }
            set
            {
                this.enabled = value;
                return;
            }
        }

        public string ImageName
        {
            get
            {
                return this.imageName;
            }
            set
            {
                this.imageName = value;
                return;
            }
        }

        public Keys KeyBinding
        {
            get
            {
                return this.keyBinding;
            }
            set
            {
                this.keyBinding = value;
                return;
            }
        }

        public string Name
        {
            get
            {
                return this.name;
            }
            // Name can only be set by the constructor.
            private set
            {
                this.name = value;
                return;
            }
        }

        /// <summary>
        /// Returns the provider given to the command constructed most recently.
        /// </summary>
        public static IServiceProvider ServiceProvider
        {
            get
            {
                return serviceProvider;
            }
        }

        public string Text
        {
            get
            {
                return this.text;
            }
            set
            {
                this.text = value;
                return;
            }
        }

        public bool Visible
        {
            set
            {
                this.visible = value;
                return;
            }
        }
    }
}
