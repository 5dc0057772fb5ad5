/*
 * Keeps a linear back/forward history as a list plus a cursor index, which is -1 while empty.
 * Setting CurrentItem to a different value drops every entry after the cursor, appends the value
 * and moves onto it; Back and Forward step the cursor within bounds. Each move raises
 * OnItemChanged with a flag, and Validate removes entries that fail a predicate.
 */
using System;
using System.Collections.Generic;

using Reflector.Application.UserInterface.History;

namespace Reflector.History
{

	internal class NavigationHistory<T> :
		HistoryBase<T>
	{
		readonly List<T> list = new List<T>();
		int index = -1;

		public NavigationHistory()
		{
		}

		public override bool								CanGoBack    { get { return index > 0; } }
		public override bool								CanGoForward { get { return index < list.Count - 1; } }

		public override T									CurrentItem  {
			get { return Move(() => HistoryEventFlags.None); }
			set
			{
				// An equal value adds nothing. Example: [A,B,C] at index 0, set D → index 1, B and
				// C removed, giving [A,D].
				if (!EqualityComparer<T>.Default.Equals(value, CurrentItem))
				{
					index++;
					if (index >= 0) while (index < list.Count) list.RemoveAt(list.Count-1);
					list.Add(value);
					OnItemChanged(value, HistoryEventFlags.CanGoBack);
				}
			}
		}

		public override T									Back()
		{
			// Back and Forward stop at the ends but still return a flag, so OnItemChanged is
			// raised even when the index does not move.
			return Move(() => { if (index > 0) index--; return HistoryEventFlags.CanGoForward; });
		}

		public override T									Forward()
		{
			return Move(() => { if (index < list.Count - 1) index++; return HistoryEventFlags.CurrentItem; });
		}

		private T Move(Func<HistoryEventFlags> callback)
		{
			// An empty history returns default(T) without running the callback or raising an
			// event.
			if (list.Count == 0) return default(T);

			HistoryEventFlags flags = callback();
			if (flags != HistoryEventFlags.None) OnItemChanged(CurrentItem, flags);

			return list[index];
		}

		public override bool								Validate(Predicate<T> isValid)
		{
			bool valid = false;
			// Scans from the newest entry. An invalid entry after the cursor is removed along with
			// everything after it. The first invalid entry at or before the cursor is removed
			// along with everything before it, and the scan stops. Example: [A,B,C,D] at 2
			// rejecting B gives [C,D] at 0. It returns false, after OnCanGoBackChanged, only when
			// the current entry itself was rejected.
			for(int i = list.Count - 1; i >= 0; i--)
			{
				if (!isValid(list[i]))
				{
					if (i > index)
					{
						for (int j = list.Count - 1; j >= i; j--) list.RemoveAt(j);
					}
					else if (i <= index)
					{
						if (i == index) valid = true;
						for(int j = i; j >= 0; j--)
						{
							list.RemoveAt(j);
							index--;
						}
						if (index < 0 && list.Count > 0) index = 0;
						break;
					}
				}
			}

			if (valid) OnCanGoBackChanged();
			return !valid;
		}
	}
}
