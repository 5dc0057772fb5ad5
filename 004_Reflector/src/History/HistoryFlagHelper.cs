/*
 * Static predicates that each test whether one HistoryEventFlags bit is set in a combined flags
 * value; the second group of methods simply forward to the first.
 */
namespace Reflector.History
{
    using Reflector.Application.UserInterface.History;

    static class HistoryFlagHelper
    {
        public static bool IsCurrentItemFlag(HistoryEventFlags flags)
        {
            // True when the CanGoBack bit is set, whatever other bits accompany it; for example,
            // CanGoBack combined with Navigated still yields true.
            return (flags & HistoryEventFlags.CanGoBack) == HistoryEventFlags.CanGoBack;
        }

        public static bool IsBackStateFlag(HistoryEventFlags flags)
        {
            // Tests the CanGoForward bit.
            return (flags & HistoryEventFlags.CanGoForward) == HistoryEventFlags.CanGoForward;
        }

        public static bool IsForwardStateFlag(HistoryEventFlags flags)
        {
            // Tests the CurrentItem bit.
            return (flags & HistoryEventFlags.CurrentItem) == HistoryEventFlags.CurrentItem;
        }

        public static bool IsItemsChangedFlag(HistoryEventFlags flags)
        {
            // Tests the Navigated bit.
            return (flags & HistoryEventFlags.Navigated) == HistoryEventFlags.Navigated;
        }

        public static bool IsNewDocument(HistoryEventFlags flags)
        {
            // Same result as IsCurrentItemFlag, so it also tests CanGoBack.
            return IsCurrentItemFlag(flags);
        }

        public static bool IsBack(HistoryEventFlags flags)
        {
            return IsBackStateFlag(flags);
        }

        public static bool IsForward(HistoryEventFlags flags)
        {
            return IsForwardStateFlag(flags);
        }

        public static bool IsReturnToExistingTab(HistoryEventFlags flags)
        {
            return IsItemsChangedFlag(flags);
        }
    }
}
