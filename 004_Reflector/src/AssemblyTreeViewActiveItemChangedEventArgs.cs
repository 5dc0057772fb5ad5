/*
 * Carries the item that became active in the assembly tree view and whether a new tab was asked
 * for; both are fixed at construction, which only code in the same assembly can perform.
 */
namespace Reflector
{
	using System;
	using System.Runtime.InteropServices;

	[ComVisible(true)]
	[Serializable]
	public sealed class AssemblyTreeViewActiveItemChangedEventArgs : EventArgs
	{
		#region Class Variables

		private bool m_IsNewTabRequest;
		private object m_ActiveItem;

		#endregion

		#region Properties

		public object ActiveItem
		{
			get { return this.m_ActiveItem; }
		}

		public bool IsNewTabRequest
		{
			get { return this.m_IsNewTabRequest; }
			private set { this.m_IsNewTabRequest = value; }
		}

		#endregion

		#region Constructor

		internal AssemblyTreeViewActiveItemChangedEventArgs(object newActiveItem, bool isNewTabRequest)
		{
			this.m_ActiveItem = newActiveItem;
			this.IsNewTabRequest = isNewTabRequest;
		}

		#endregion
	}
}
