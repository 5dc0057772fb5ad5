/*
 * Holds six visibility flags, one per accessibility level, and keeps them in step with the
 * "Visibility" setting of an IConfiguration. SetConfiguration moves the change subscription to the
 * new configuration and applies it at once, and any later property change re-reads the setting.
 */
namespace Reflector.Common
{
    using System.ComponentModel;
    using Reflector;
    using Reflector.CodeModel;

    class VisibilityConfiguration : IVisibilityConfiguration
    {
        IConfiguration configuration;
        /// <summary>
        /// All flags start true, matching the "*" setting, so everything shows until a
        /// configuration says otherwise.
        /// </summary>
        bool showPublic = true;
        bool showPrivate = true;
        bool showFamily = true;
        bool showAssembly = true;
        bool showFamilyAndAssembly = true;
        bool showFamilyOrAssembly = true;

        private void ApplyConfiguration()
        {
            // A missing property reads as "*". "PublicOnly" keeps public and family members
            // visible and hides the rest, and any other value matches no case and leaves the flags
            // as they were.
            switch (this.configuration.GetProperty("Visibility", "*"))
            {
                case "PublicOnly":
                    this.showPublic = true;
                    this.showFamily = true;
                    this.showPrivate = false;
                    this.showAssembly = false;
                    this.showFamilyAndAssembly = false;
                    this.showFamilyOrAssembly = false;
                    break;
                case "*":
                    this.showPublic = true;
                    this.showFamily = true;
                    this.showPrivate = true;
                    this.showAssembly = true;
                    this.showFamilyAndAssembly = true;
                    this.showFamilyOrAssembly = true;
                    break;
            }
        }

        public void SetConfiguration(IConfiguration configuration)
        {
            // Unhooks the old configuration first so its changes no longer alter these flags;
            // passing null just detaches it and keeps the current flags.
            if (this.configuration != null)
            {
                this.configuration.PropertyChanged -= new PropertyChangedEventHandler(OnConfigurationPropertyChanged);
            }
            this.configuration = configuration;
            if (this.configuration != null)
            {
                this.configuration.PropertyChanged += new PropertyChangedEventHandler(OnConfigurationPropertyChanged);
                this.ApplyConfiguration();
            }
        }

        private void OnConfigurationPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Runs for every property change, not only for Visibility; the flags still depend only
            // on that one value.
            this.ApplyConfiguration();
        }

        public bool Assembly
        {
            get { return this.showAssembly; }
        }

        public bool Family
        {
            get { return this.showFamily; }
        }

        public bool FamilyAndAssembly
        {
            get { return this.showFamilyAndAssembly; }
        }

        public bool FamilyOrAssembly
        {
            get { return this.showFamilyOrAssembly; }
        }

        public bool Private
        {
            get { return this.showPrivate; }
        }

        public bool Public
        {
            get { return this.showPublic; }
        }
    }
}
