/*
 * Saves and restores a set of tabs together with the selected one. LoadTabs takes both by ref, so
 * an implementation may replace them. LoadingTabs and SavingTabs are plain events, while
 * LoadedTabs and SavedTabs carry a TabPersistenceManagerEvent.
 */
using System;
using System.Collections.Generic;

namespace Reflector.Application.UserInterface.CustomControls
{
    internal interface ITabPersistenceManager
    {
        event EventHandler<TabPersistenceManagerEvent> LoadedTabs;
        event EventHandler LoadingTabs;
        event EventHandler<TabPersistenceManagerEvent> SavedTabs;
        event EventHandler SavingTabs;

        void LoadTabs(ref ICollection<ITabModel> tabs, ref ITabModel selected);
        void SaveTabs(IEnumerable<ITabModel> tabs, ITabModel selected);

        bool HasSavedTabs { get; }
    }
}
