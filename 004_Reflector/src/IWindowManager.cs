/*
 * Main window host: shows messages, activates or closes the window, raises Load and Closed, and
 * exposes the status bar, the windows and swappable content and command-bar controls.
 */
using System;
using System.Windows.Forms;

namespace Reflector
{
    public interface IWindowManager
    {
        event EventHandler Closed;
        event EventHandler Load;

        void Activate();
        void Close();
        void ShowMessage(string message);

        Control CommandBarManager { get; set; }
        Control Content { get; set; }
        IStatusBar StatusBar { get; }
        bool Visible { get; set; }
        IWindowCollection Windows { get; }
    }
}
