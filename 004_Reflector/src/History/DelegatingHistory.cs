namespace Reflector.History
{
    using System;
    using Reflector.Application.UserInterface.History;

    /// <summary>
    /// An implementation of IHistory&lt;T&gt; that wraps another instance of IHistory
    /// and forwards navigation and change notifications from it.
    /// </summary>
    /// <typeparam name="T">The type of elements being managed by the IHistory</typeparam>
    class DelegatingHistory<T> : HistoryBase<T>, IHistoryAware<T>
    {
        #region Fields
        /// <summary>
        /// May be null. In that case Back and Forward return default(T), CurrentItem returns
        /// default(T), and CanGoBack and CanGoForward return false.
        /// </summary>
        private IHistory<T> history;
        #endregion

        #region Public Members
        /// <summary>
        /// Go back in the history by one index.
        /// </summary>
        public override T Back()
        {
            IHistory<T> history = this.GetInnerHistory();
            if (history != null)
            {
                return history.Back();
            }
            return default(T);
        }

        /// <summary>
        /// Go forward in the history by one index.
        /// </summary>
        public override T Forward()
        {
            IHistory<T> history = this.GetInnerHistory();
            if (history != null)
            {
                return history.Forward();
            }
            return default(T);
        }

        /// <summary>
        /// Sets the history that will be wrapped by this DelegatingHistory instance.
        /// </summary>
        public void SetHistory(IHistory<T> value)
        {
            // Passing the instance already wrapped does nothing, which prevents subscribing the
            // handlers twice.
            if (!Object.ReferenceEquals(this.history, value))
            {
                // Unhook from the old history first, so that it no longer raises events through
                // this wrapper.
                if (this.history != null)
                {
                    this.history.RemoveCanGoForwardChanged(this.OnHistoryCanGoForwardChanged);
                    this.history.RemoveCurrentItemChanged(this.OnHistoryCurrentItemChanged);
                    this.history.RemoveNavigated(this.OnHistoryNavigated);
                    this.history.RemoveCanGoBackChanged(this.OnHistoryCanGoBackChanged);
                }

                this.history = value;
                
                // A null value leaves this wrapper detached, with no inner history.
                if (this.history != null)
                {
                    this.history.AddCanGoForwardChanged(OnHistoryCanGoForwardChanged);
                    this.history.AddCurrentItemChanged(OnHistoryCurrentItemChanged);
                    this.history.AddNavigated(OnHistoryNavigated);
                    this.history.AddCanGoBackChanged(OnHistoryCanGoBackChanged);
                }
            }
        }

        /// <summary>
        /// Returns the history instance being wrapped by this DelegatingHistory instance.
        /// </summary>
        /// <returns>An instance of IHistory&lt;T&gt; or null if there is no history being wrapped by this instance.</returns>
        public IHistory<T> GetInnerHistory()
        {
            return this.history;
        }
        #endregion

        #region Event Handlers
        private void OnHistoryCanGoBackChanged(object sender, System.EventArgs e)
        {
            this.OnCanGoBackChanged();
        }

        private void OnHistoryNavigated(object sender, HistoryEventArgs<T> e)
        {
            // Re-raises the inner Navigated event with the same item and flags.
            this.OnItemChanged(e.GetItem(), e.Flags);
        }

        private void OnHistoryCurrentItemChanged(object sender, System.EventArgs e)
        {
            this.OnCurrentItemChanged();
        }

        private void OnHistoryCanGoForwardChanged(object sender, EventArgs e)
        {
            this.OnCanGoForwardChanged();
        }
        #endregion

        #region Overrides
        public override bool Validate(Predicate<T> predicate)
        {
            // Always throws. Callers must not rely on Validate through this wrapper.
            throw new NotSupportedException("The Validate method is not supported on this IHistory implementation.");
        }
        #endregion

        #region Properties
        public override bool CanGoBack
        {
            get
            {
                IHistory<T> history = this.GetInnerHistory();
                return history != null && history.CanGoBack;
            }
        }

        public override bool CanGoForward
        {
            get
            {
                IHistory<T> history = this.GetInnerHistory();
                return history != null && history.CanGoForward;
            }
        }

        public override T CurrentItem
        {
            get
            {
                IHistory<T> history = this.GetInnerHistory();
                if (history != null)
                {
                    return history.CurrentItem;
                }
                return default(T);
            }
            set
            {
                // Always throws. The current item changes only through navigation on the inner
                // history.
                throw new NotSupportedException("It is not possible to directly set the CurrentItem on this IHistory implementation.");
            }
        }
        #endregion
    }
}
