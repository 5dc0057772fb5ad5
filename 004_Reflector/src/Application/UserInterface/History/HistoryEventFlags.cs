/*
 * Bit flags for history changes; because the bits are distinct they combine, for example CanGoBack
 * | CurrentItem = 0x5.
 */
using System;

namespace Reflector.Application.UserInterface.History
{
    [Flags]
    internal enum HistoryEventFlags
    {
        None = 0x0, 
        CanGoBack = 0x1, 
        CanGoForward = 0x2, 
        CurrentItem = 0x4, 
        Navigated = 0x8
    }
}
