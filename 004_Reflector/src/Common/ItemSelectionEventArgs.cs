using System;

namespace Reflector.Common
{
	/// <summary>
	/// A link in a code view was clicked: the item it points to, and whether it asks for a new tab.
	/// </summary>
	internal class ItemSelectionEventArgs : EventArgs
	{
		private object target;
		private bool newTab;

		public ItemSelectionEventArgs(object target, bool newTab)
		{
			this.target = target;
			this.newTab = newTab;
		}

		public object Target
		{
			get { return this.target; }
		}

		public bool OpenInNewTab()
		{
			return this.newTab;
		}

		public bool GetNewTab()
		{
			return this.newTab;
		}
	}
}
