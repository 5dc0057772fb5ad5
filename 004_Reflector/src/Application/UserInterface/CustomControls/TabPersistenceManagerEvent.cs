/*
 * Carries a list of tab models and the one tab marked as selected as event data. Both values are
 * fixed at construction because the property setters are private, and neither is checked for null.
 */
using System;
using System.Collections.Generic;

namespace Reflector.Application.UserInterface.CustomControls
{
	internal sealed class TabPersistenceManagerEvent : EventArgs
	{
		private IEnumerable<ITabModel> tabs;
		private ITabModel selectedTab;

		internal TabPersistenceManagerEvent(IEnumerable<ITabModel> tabs, ITabModel selectedTab)
		{
			this.Tabs = tabs;
			this.SelectedTab = selectedTab;
		}

		public ITabModel SelectedTab
		{
			get { return this.selectedTab; }
			private set { this.selectedTab = value; }
		}

		public IEnumerable<ITabModel> Tabs
		{
			get { return this.tabs; }
			private set { this.tabs = value; }
		}
	}
}
