/*
 * Carries a snapshot of one tab change to event handlers: the tab model, its button, the history
 * flags and whether the user caused it directly. The constructor fixes all four values. The Is...
 * properties work out their answers from the stored flags through HistoryFlagHelper and hold no
 * state of their own.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Reflector.Application.UserInterface.CustomControls;
using Reflector.Application.UserInterface.DataBinding;

namespace Reflector.Application.UserInterface.CustomControls {
    internal class TabHostViewModelEventArgs : EventArgs {
        private readonly bool m_DirectUserAction;
        private readonly Reflector.Application.UserInterface.History.HistoryEventFlags m_Flags;
        private readonly TabButton m_TabButton;
        private readonly ITabModel m_TabModel;

        /// <summary>
        /// protected internal means only this assembly or derived classes can build these args. No
        /// argument is checked, so a null tab model or button is stored as given.
        /// </summary>
        protected internal TabHostViewModelEventArgs(ITabModel tabModel, TabButton tabButton, Reflector.Application.UserInterface.History.HistoryEventFlags flags, bool directUserAction) {
            this.m_TabModel = tabModel;
            this.m_TabButton = tabButton;
            this.m_Flags = flags;
            this.m_DirectUserAction = directUserAction;
        }

        public bool DirectUserAction {
            get {
                return this.m_DirectUserAction;
            }
        }

        public Reflector.Application.UserInterface.History.HistoryEventFlags Flags {
            get {
                return this.m_Flags;
            }
        }

        /// <summary>
        /// Each Is... property asks HistoryFlagHelper about the same flags value, so they always
        /// agree with what Flags returns.
        /// </summary>
        public bool IsBack {
            get {
                return Reflector.History.HistoryFlagHelper.IsBack(this.m_Flags);
            }
        }

        public bool IsForward {
            get {
                return Reflector.History.HistoryFlagHelper.IsForward(this.m_Flags);
            }
        }

        public bool IsNewDocument {
            get {
                return Reflector.History.HistoryFlagHelper.IsNewDocument(this.m_Flags);
            }
        }

        public bool IsReturnToExistingTab {
            get {
                return Reflector.History.HistoryFlagHelper.IsReturnToExistingTab(this.m_Flags);
            }
        }

        public TabButton TabButton {
            get {
                return this.m_TabButton;
            }
        }

        public ITabModel TabModel {
            get {
                return this.m_TabModel;
            }
        }
    }
}
