namespace Reflector.Common
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Sends requests to the main window of another running instance (same process name) as
    /// WM_COPYDATA: UTF-16 text, the command on the first line and its argument on the second,
    /// the form FrmMain reads and CommandTarget.ProcessMessage handles. File names go relative to
    /// this process's current directory, wildcards kept for the receiver to expand.
    /// </summary>
    internal class CommandSender
    {
        private const int WM_COPYDATA = 0x4A;
        private IntPtr target = IntPtr.Zero;

        /// <summary>
        /// Asks each other instance's main window whether it takes requests; the first that
        /// answers becomes the target. False when none does (always so where windows have no
        /// native handle, as under Mono).
        /// </summary>
        public bool Available()
        {
            Process current = Process.GetCurrentProcess();
            foreach (Process process in Process.GetProcessesByName(current.ProcessName))
            {
                if (process.Id != current.Id)
                {
                    IntPtr window = process.MainWindowHandle;
                    if (window != IntPtr.Zero && Send(window, "Available\n5.0.0.0"))
                    {
                        this.target = window;
                        return true;
                    }
                }
            }
            return false;
        }

        public void Select(string identifier)
        {
            this.Send("Select\n" + identifier);
        }

        public void LoadAssembly(string fileName)
        {
            this.Send("LoadAssembly\n" + Path.Combine(Environment.CurrentDirectory, fileName));
        }

        public void LoadAssemblyList(string fileName)
        {
            this.Send("LoadAssemblyList\n" + Path.Combine(Environment.CurrentDirectory, fileName));
        }

        public void LoadXap(string fileName)
        {
            this.Send("LoadXap\n" + Path.Combine(Environment.CurrentDirectory, fileName));
        }

        private void Send(string message)
        {
            if (this.target == IntPtr.Zero)
            {
                throw new InvalidOperationException();
            }
            Send(this.target, message);
        }

        /// <summary>
        /// True when the receiver reports the message handled (result 1).
        /// </summary>
        private static bool Send(IntPtr window, string message)
        {
            CopyDataStruct data = new CopyDataStruct();
            data.DataSize = message.Length * 2;
            data.DataPointer = Marshal.StringToHGlobalUni(message);
            try
            {
                return SendMessage(window, WM_COPYDATA, IntPtr.Zero, ref data) == (IntPtr)1;
            }
            finally
            {
                Marshal.FreeHGlobal(data.DataPointer);
            }
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref CopyDataStruct lParam);

        [StructLayout(LayoutKind.Sequential)]
        private struct CopyDataStruct
        {
            public IntPtr DataId;
            public int DataSize;
            public IntPtr DataPointer;
        }
    }
}
