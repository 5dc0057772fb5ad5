namespace Reflector.Encoding
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;

    internal static class FileChecker
    {
        /// <summary>
        /// Removes the Zone.Identifier stream Windows adds to downloaded files, so the add-in
        /// assembly loads and registers as a local file. Nothing to do where the file system has
        /// no such streams.
        /// </summary>
        public static void CheckZoneInentifierFileAttributes(string fileName)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT && File.Exists(fileName))
            {
                DeleteFile(fileName + ":Zone.Identifier");
            }
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool DeleteFile(string fileName);
    }
}
