using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Reflector.Application.UserInterface.CustomControls;
using Reflector.Application.UserInterface.History;
using Reflector.History;

namespace Reflector.Documentation
{
    /// <summary>
    /// The open document tabs of the disassembler and the selected one. It is also the tab
    /// history behind Back and Forward: each tab shown is recorded, and going back shows the
    /// recorded tab again, in the current tab if it has been closed or replaced since.
    /// SelectedItemChanged tells whether a change is a new document, a move back or forward, or a
    /// return to a tab that is already open.
    /// </summary>
    internal class TabHostViewModel : HistoryBase<ITabModel>, INotifyPropertyChanged
    {
        // The HistoryEventFlags bits as HistoryFlagHelper reads them.
        private const HistoryEventFlags NewDocument = HistoryEventFlags.CanGoBack;
        private const HistoryEventFlags BackMove = HistoryEventFlags.CanGoForward;
        private const HistoryEventFlags ForwardMove = HistoryEventFlags.CurrentItem;
        private const HistoryEventFlags ExistingTab = HistoryEventFlags.Navigated;

        private readonly ObservableCollection<ITabModel> tabs = new ObservableCollection<ITabModel>();
        private readonly NavigationHistory<ITabModel> history = new NavigationHistory<ITabModel>();
        private ITabModel selectedItem;
        private TabToolTipProvider toolTipProvider;

        public event EventHandler<TabHostViewModelEventArgs> SelectedItemChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Set by the tab host so that the change events can name the button of a tab.
        /// </summary>
        internal Func<ITabModel, TabButton> ButtonLookup;

        public ObservableCollection<ITabModel> Tabs
        {
            get { return this.tabs; }
        }

        /// <summary>
        /// The tabs from left to right, as a copy.
        /// </summary>
        public IEnumerable<ITabModel> OrderedTabs
        {
            get { return new List<ITabModel>(this.tabs); }
        }

        public int Count
        {
            get { return this.tabs.Count; }
        }

        public TabToolTipProvider ToolTipProvider
        {
            get { return this.toolTipProvider; }
            set { this.toolTipProvider = value; }
        }

        /// <summary>
        /// Setting it selects an open tab, as a click on its button does.
        /// </summary>
        public ITabModel SelectedItem
        {
            get { return this.selectedItem; }
            set
            {
                ITabModel open = this.FindOpen(value);
                if ((open != null) && (open != this.selectedItem))
                {
                    this.history.CurrentItem = open;
                    this.Select(open, ExistingTab, true);
                }
            }
        }

        /// <summary>
        /// Opens the item in a new tab after the selected one; an item already open is selected
        /// in its tab instead.
        /// </summary>
        public void AddTab(ITabModel model)
        {
            if (!this.SelectOpen(model))
            {
                int index = this.tabs.IndexOf(this.selectedItem);
                this.tabs.Insert((index < 0) ? this.tabs.Count : index + 1, model);
                this.history.CurrentItem = model;
                this.Select(model, NewDocument, false);
            }
        }

        /// <summary>
        /// Shows the item in place of the selected tab (in a new tab when none is open); an item
        /// already open is selected in its tab instead.
        /// </summary>
        public void OpenInCurrentTab(ITabModel model)
        {
            if (!this.SelectOpen(model))
            {
                this.Replace(model);
                this.history.CurrentItem = model;
                this.Select(model, NewDocument, false);
            }
        }

        public void CloseTab(ITabModel model)
        {
            int index = this.tabs.IndexOf(model);
            if (index >= 0)
            {
                this.tabs.RemoveAt(index);
                if (model == this.selectedItem)
                {
                    this.Select((this.tabs.Count == 0) ? null : this.tabs[Math.Min(index, this.tabs.Count - 1)], ExistingTab, true);
                }
            }
        }

        public void Clear()
        {
            this.tabs.Clear();
            this.Select(null, HistoryEventFlags.None, false);
        }

        public bool CanMoveToNextTab
        {
            get
            {
                int index = this.tabs.IndexOf(this.selectedItem);
                return (index >= 0) && (index < this.tabs.Count - 1);
            }
        }

        public bool CanMoveToPreviousTab
        {
            get { return this.tabs.IndexOf(this.selectedItem) > 0; }
        }

        public void MoveToNextTab()
        {
            if (this.CanMoveToNextTab)
            {
                this.SelectedItem = this.tabs[this.tabs.IndexOf(this.selectedItem) + 1];
            }
        }

        public void MoveToPreviousTab()
        {
            if (this.CanMoveToPreviousTab)
            {
                this.SelectedItem = this.tabs[this.tabs.IndexOf(this.selectedItem) - 1];
            }
        }

        public override bool CanGoBack
        {
            get { return this.history.CanGoBack; }
        }

        public override bool CanGoForward
        {
            get { return this.history.CanGoForward; }
        }

        public override ITabModel CurrentItem
        {
            get { return this.selectedItem; }
            set { this.SelectedItem = value; }
        }

        public override ITabModel Back()
        {
            if (this.history.CanGoBack)
            {
                this.Show(this.history.Back(), BackMove);
            }
            return this.selectedItem;
        }

        public override ITabModel Forward()
        {
            if (this.history.CanGoForward)
            {
                this.Show(this.history.Forward(), ForwardMove);
            }
            return this.selectedItem;
        }

        /// <summary>
        /// Closes the tabs that fail the predicate and drops them from the history. Returns false
        /// when the selected tab was among them.
        /// </summary>
        public override bool Validate(Predicate<ITabModel> predicate)
        {
            bool selectedValid = (this.selectedItem == null) || predicate(this.selectedItem);
            this.history.Validate(predicate);
            for (int i = this.tabs.Count - 1; i >= 0; i--)
            {
                if (!predicate(this.tabs[i]))
                {
                    this.CloseTab(this.tabs[i]);
                }
            }
            this.OnCanGoBackChanged();
            this.OnCanGoForwardChanged();
            return selectedValid;
        }

        /// <summary>
        /// A history entry is shown in its own tab while it is open, else in an open tab with the
        /// same item, else in place of the selected tab.
        /// </summary>
        private void Show(ITabModel model, HistoryEventFlags flags)
        {
            if (model == null)
            {
                return;
            }
            ITabModel open = this.FindOpen(model);
            if (open == null)
            {
                this.Replace(model);
                open = model;
            }
            this.Select(open, flags, true);
        }

        private void Replace(ITabModel model)
        {
            int index = this.tabs.IndexOf(this.selectedItem);
            if (index < 0)
            {
                this.tabs.Add(model);
            }
            else
            {
                this.tabs[index] = model;
            }
        }

        private bool SelectOpen(ITabModel model)
        {
            ITabModel open = this.FindOpen(model);
            if (open == null)
            {
                return false;
            }
            if (open != this.selectedItem)
            {
                this.history.CurrentItem = open;
                this.Select(open, ExistingTab, false);
            }
            return true;
        }

        private ITabModel FindOpen(ITabModel model)
        {
            foreach (ITabModel tab in this.tabs)
            {
                if ((tab == model) || ((tab != null) && (model != null) && (tab.Tag != null) && (model.Tag != null) && (tab.Tag.Equals(model.Tag) || (tab.Tag.ToString() == model.Tag.ToString()))))
                {
                    return tab;
                }
            }
            return null;
        }

        private void Select(ITabModel model, HistoryEventFlags flags, bool directUserAction)
        {
            this.selectedItem = model;
            PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if (propertyChanged != null)
            {
                propertyChanged(this, new PropertyChangedEventArgs("SelectedItem"));
            }
            EventHandler<TabHostViewModelEventArgs> handler = this.SelectedItemChanged;
            if (handler != null)
            {
                TabButton button = ((model != null) && (this.ButtonLookup != null)) ? this.ButtonLookup(model) : null;
                handler(this, new TabHostViewModelEventArgs(model, button, flags, directUserAction));
            }
            this.OnCurrentItemChanged();
            this.OnCanGoBackChanged();
            this.OnCanGoForwardChanged();
            this.OnItemChanged(model, flags);
        }
    }
}
