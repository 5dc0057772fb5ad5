namespace Reflector.NS056
{
    using Reflector;
    using System;
    using System.ComponentModel;

    /// <summary>
    /// Which PowerCommands are switched on, kept in the "Reflector.PowerCommands" configuration
    /// section as caption="True|False"; a caption with no entry is on.
    /// </summary>
    internal class CommandConfig
    {
        private IConfiguration configuration;

        public CommandConfig(IServiceProvider serviceProvider)
        {
            IConfigurationManager configurationManager = (IConfigurationManager)serviceProvider.GetService(typeof(IConfigurationManager));
            this.configuration = configurationManager["Reflector.PowerCommands"];
        }

        public bool IsEnabled(string text)
        {
            bool enabled;
            return !bool.TryParse(this.configuration.GetProperty(text, "True"), out enabled) || enabled;
        }

        public string ProgramFilesPath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        }

        public void AddPropertyChangedHandler(PropertyChangedEventHandler handler)
        {
            this.configuration.PropertyChanged += handler;
        }
    }
}
