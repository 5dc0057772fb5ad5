/*
 * Provides a drop-down list that shows and edits the "Optimization" configuration setting and
 * keeps the list and the setting in sync in both directions. The constructor fills a fixed item
 * list, subscribes to configuration changes and selects the current value. UpdateSelection maps
 * stored values to item indexes, and OnSelectedIndexChanged writes the chosen item back. Dispose
 * removes the subscription.
 */
namespace Reflector.Common
{
    using System;
    using System.ComponentModel;
    using System.Windows.Forms;

    internal class OptimizationComboBox : ComboBox
    {
        private IConfiguration configuration;

        public OptimizationComboBox(IConfiguration configuration)
        {
            base.DropDownStyle = ComboBoxStyle.DropDownList;
            // 0x44 is a fixed width of 68 pixels.
            base.Width = 0x44;
            // The item order must match the indexes set in UpdateSelection. Each version item must
            // also start with the five characters ".NET ", which OnSelectedIndexChanged strips.
            base.Items.Add("None");
            base.Items.Add(".NET 1.0");
            base.Items.Add(".NET 2.0");
            base.Items.Add(".NET 3.5");
            base.Items.Add(".NET 4.0");
            this.configuration = configuration;
            this.configuration.PropertyChanged += new PropertyChangedEventHandler(this.OnConfigurationPropertyChanged);
            this.UpdateSelection();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Unsubscribing stops the configuration from keeping a reference to this disposed
                // control and calling into it.
                this.configuration.PropertyChanged -= new PropertyChangedEventHandler(this.OnConfigurationPropertyChanged);
            }
            base.Dispose(disposing);
        }

        private void OnConfigurationPropertyChanged(object obj, PropertyChangedEventArgs e)
        {
            // Changes to any other configuration property are ignored.
            if (e.PropertyName == "Optimization")
            {
                this.UpdateSelection();
            }
        }

        private void UpdateSelection()
        {
            // "4.0" is the fallback when the setting is absent, which selects the last item. A
            // stored value that matches no case leaves the current selection unchanged.
            string str = this.configuration.GetProperty("Optimization", "4.0");
            if (str != null)
            {
                switch (str)
                {
                    case "None":
                        this.SelectedIndex = 0;
                        return;

                    case "1.0":
                        this.SelectedIndex = 1;
                        return;

                    case "2.0":
                        this.SelectedIndex = 2;
                        return;

                    case "3.5":
                        this.SelectedIndex = 3;
                        return;

                    case "4.0":
                        this.SelectedIndex = 4;
                        return;
                }
            }
        }

        protected override void OnSelectedIndexChanged(EventArgs e)
        {
            string selectedItem = base.SelectedItem as string;
            if (selectedItem != null)
            {
                // For example, ".NET 3.5".Substring(5) gives "3.5", the same form UpdateSelection
                // reads back. "None" is stored as it is.
                this.configuration.SetProperty("Optimization", "None" == selectedItem ? "None" : selectedItem.Substring(5), "4.0");
            }
            base.OnSelectedIndexChanged(e);
        }
    }
}
