using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Reflector.Application.UserInterface.ComponentModel;
using Reflector.Application.UserInterface.DataBinding;

namespace Reflector.Application.UserInterface.CustomControls
{
    /// <summary>
    /// The header of one document tab: icon, text and a close button. It is checked while its tab
    /// is selected; its tooltip is asked of the provider when it first opens. Closing raises the
    /// vetoable TabClosing routed event, which the tab host handles.
    /// </summary>
    internal class TabButton : ToggleButton
    {
        public static readonly RoutedEvent TabClosingEvent = EventManager.RegisterRoutedEvent("TabClosing", RoutingStrategy.Bubble, typeof(VetoableRoutedEventHandler), typeof(TabButton));

        private readonly ITabModel model;
        private readonly ITabToolTipProvider toolTipProvider;

        public TabButton(ITabModel model, ITabToolTipProvider toolTipProvider)
        {
            this.model = model;
            this.toolTipProvider = toolTipProvider;
            this.Focusable = false;
            this.Padding = new Thickness(4, 1, 2, 1);
            this.Margin = new Thickness(0, 0, 2, 0);

            Button close = new Button();
            close.Content = "\u00D7";
            close.Focusable = false;
            close.Padding = new Thickness(3, 0, 3, 0);
            close.Margin = new Thickness(4, 0, 0, 0);
            close.Background = Brushes.Transparent;
            close.BorderThickness = new Thickness(0);
            close.Command = new DelegateCommand(delegate { this.Close(); }, null);

            StackPanel header = new StackPanel();
            header.Orientation = Orientation.Horizontal;
            if (model.Image != null)
            {
                Image image = new Image();
                image.Source = model.Image;
                image.Width = 16;
                image.Height = 16;
                image.Margin = new Thickness(0, 0, 4, 0);
                header.Children.Add(image);
            }
            TextBlock text = new TextBlock();
            text.Text = model.HeaderDisplayString;
            text.VerticalAlignment = VerticalAlignment.Center;
            header.Children.Add(text);
            header.Children.Add(close);
            this.Content = header;

            // A placeholder lets the tooltip open; the real one is built on first use.
            this.ToolTip = model.HeaderDisplayString;
            this.ToolTipOpening += this.OnToolTipOpening;
        }

        public ITabModel Model
        {
            get { return this.model; }
        }

        public event VetoableRoutedEventHandler TabClosing
        {
            add { this.AddHandler(TabClosingEvent, value); }
            remove { this.RemoveHandler(TabClosingEvent, value); }
        }

        /// <summary>
        /// Raises TabClosing and tells whether no handler vetoed it.
        /// </summary>
        public bool Close()
        {
            VetoableRoutedEventArgs args = new VetoableRoutedEventArgs(TabClosingEvent, this);
            this.RaiseEvent(args);
            return !args.IsVetoed;
        }

        private void OnToolTipOpening(object sender, ToolTipEventArgs e)
        {
            if (this.toolTipProvider != null)
            {
                ToolTip toolTip = this.toolTipProvider.GetToolTipFor(this.model);
                if (toolTip != null)
                {
                    this.ToolTip = toolTip;
                }
            }
            this.ToolTipOpening -= this.OnToolTipOpening;
        }

        protected override void OnToggle()
        {
            // Only the host changes the checked state, from the view model's selection.
        }
    }
}
