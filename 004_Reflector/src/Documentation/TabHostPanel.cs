/*
 * Draws a view model's tabs as a horizontal row of TabButtons inside a scroll viewer with hidden
 * scroll bars, with a close button docked on the right. Setting ViewModel subscribes to the
 * model's tab collection and selection changes and gives the model a way to look up buttons. A
 * collection change rebuilds every button, and a selection change only refreshes which button is
 * checked. Clicks and TabClosing events from the buttons bubble up to handlers on this control,
 * which pass them on to the view model. When a close leaves the view model with no tabs,
 * TabHostClosed is raised.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Reflector.Application.UserInterface.ComponentModel;
using Reflector.Application.UserInterface.CustomControls;
using Reflector.Application.UserInterface.DataBinding;

namespace Reflector.Documentation
{
    /// <summary>
    /// The WPF tab strip above the disassembler: one TabButton per tab of the view model, the
    /// selected one checked, and a button that closes the selected tab. Clicking a button selects
    /// its tab; closing the last tab raises TabHostClosed.
    /// </summary>
    internal class TabHostPanel : UserControl
    {
        /// <summary>
        /// A bubbling routed event, so ancestors in the element tree can handle it; the CLR event
        /// below only wraps AddHandler and RemoveHandler.
        /// </summary>
        public static readonly RoutedEvent TabHostClosedEvent = EventManager.RegisterRoutedEvent("TabHostClosed", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TabHostPanel));

        private readonly StackPanel strip = new StackPanel();
        /// <summary>
        /// Maps each tab model to its button. It is cleared and refilled together with the strip,
        /// so it always matches the buttons shown.
        /// </summary>
        private readonly Dictionary<ITabModel, TabButton> buttons = new Dictionary<ITabModel, TabButton>();
        private readonly DelegateCommand closeDocumentCommand;
        private TabHostViewModel viewModel;
        private bool templateApplied;

        public TabHostPanel()
        {
            // The command can run only while a view model is attached and has a selected tab.
            this.closeDocumentCommand = new DelegateCommand(this.ExecuteCloseDocumentCommand, delegate { return (this.viewModel != null) && (this.viewModel.SelectedItem != null); });
            this.strip.Orientation = Orientation.Horizontal;
            this.strip.Margin = new Thickness(2, 4, 2, 0);

            ScrollViewer scroller = new ScrollViewer();
            scroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
            scroller.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            scroller.Content = this.strip;

            Button close = new Button();
            close.Content = "\u00D7";
            close.ToolTip = "Close";
            close.Focusable = false;
            close.Margin = new Thickness(2, 4, 4, 2);
            close.Padding = new Thickness(4, 0, 4, 0);
            close.Command = this.closeDocumentCommand;
            DockPanel.SetDock(close, Dock.Right);

            DockPanel dock = new DockPanel();
            dock.Background = SystemColors.ControlBrush;
            dock.Children.Add(close);
            dock.Children.Add(scroller);
            this.Content = dock;

            // Registered on this control, the handlers catch events from the buttons in the strip
            // as they bubble up. Clicks on the close button also arrive at OnTabClick, which
            // ignores any source that is not a TabButton.
            this.AddHandler(TabButton.TabClosingEvent, new VetoableRoutedEventHandler(this.OnTabClosing));
            this.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler(this.OnTabClick));
        }

        public event RoutedEventHandler TabHostClosed
        {
            add { this.AddHandler(TabHostClosedEvent, value); }
            remove { this.RemoveHandler(TabHostClosedEvent, value); }
        }

        /// <summary>
        /// True once WPF has applied the control's template; the view model is attached only then.
        /// </summary>
        public bool IsTemplateApplied
        {
            get { return this.templateApplied; }
        }

        public TabHostViewModel ViewModel
        {
            get { return this.viewModel; }
            set
            {
                // The old model is unhooked first, so it stops calling into this control and can
                // no longer look up buttons through it.
                if (this.viewModel != null)
                {
                    this.viewModel.Tabs.CollectionChanged -= this.OnTabsChanged;
                    this.viewModel.SelectedItemChanged -= this.OnSelectedItemChanged;
                    this.viewModel.ButtonLookup = null;
                }
                this.viewModel = value;
                if (this.viewModel != null)
                {
                    this.viewModel.Tabs.CollectionChanged += this.OnTabsChanged;
                    this.viewModel.SelectedItemChanged += this.OnSelectedItemChanged;
                    this.viewModel.ButtonLookup = this.FindButton;
                }
                // This also runs when the value is null, which empties the strip.
                this.RebuildButtons();
            }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            this.templateApplied = true;
        }

        /// <summary>
        /// Closes the selected tab, as its close button does.
        /// </summary>
        public void ExecuteCloseDocumentCommand()
        {
            if (this.viewModel != null)
            {
                // FindButton returns null when nothing is selected, so the command then does
                // nothing.
                TabButton button = this.FindButton(this.viewModel.SelectedItem);
                if (button != null)
                {
                    button.Close();
                }
            }
        }

        private TabButton FindButton(ITabModel model)
        {
            TabButton button;
            // The null check comes first because Dictionary.TryGetValue throws on a null key.
            return ((model != null) && this.buttons.TryGetValue(model, out button)) ? button : null;
        }

        private void OnTabClosing(object sender, VetoableRoutedEventArgs e)
        {
            TabButton button = e.OriginalSource as TabButton;
            // A vetoed close leaves the tab open. The event is marked handled either way, so it
            // stops at this control.
            if (!e.IsVetoed && (button != null) && (this.viewModel != null))
            {
                this.viewModel.CloseTab(button.Model);
                // For example, closing the only open tab makes Count 0, so TabHostClosed is
                // raised.
                if (this.viewModel.Count == 0)
                {
                    this.RaiseEvent(new RoutedEventArgs(TabHostClosedEvent, this));
                }
            }
            e.Handled = true;
        }

        private void OnTabClick(object sender, RoutedEventArgs e)
        {
            TabButton button = e.OriginalSource as TabButton;
            if ((button != null) && (this.viewModel != null))
            {
                // The view model raises SelectedItemChanged only when the clicked tab differs from
                // the selected one, so clicking the current tab changes nothing.
                this.viewModel.SelectedItem = button.Model;
            }
        }

        private void OnTabsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            this.RebuildButtons();
        }

        private void OnSelectedItemChanged(object sender, TabHostViewModelEventArgs e)
        {
            this.UpdateChecked();
            TabButton button = this.FindButton(e.TabModel);
            if (button != null)
            {
                // Scrolls the viewer, whose scroll bars are hidden, until the newly selected
                // button is in view.
                button.BringIntoView();
            }
        }

        private void RebuildButtons()
        {
            this.strip.Children.Clear();
            this.buttons.Clear();
            if (this.viewModel != null)
            {
                foreach (ITabModel model in this.viewModel.Tabs)
                {
                    TabButton button = new TabButton(model, this.viewModel.ToolTipProvider);
                    this.buttons[model] = button;
                    this.strip.Children.Add(button);
                }
            }
            this.UpdateChecked();
        }

        private void UpdateChecked()
        {
            foreach (KeyValuePair<ITabModel, TabButton> pair in this.buttons)
            {
                // Only the button of the selected model is checked. With no view model or no
                // selection, every button is unchecked.
                pair.Value.IsChecked = (this.viewModel != null) && (pair.Key == this.viewModel.SelectedItem);
            }
        }
    }
}
