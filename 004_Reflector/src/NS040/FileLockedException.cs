/*
 * Exception for a file or directory that could not be deleted because it was locked; it stores the
 * path and builds its message around it.
 */
using System;

namespace Reflector.NS040
{
    class FileLockedException : Exception
    {
        readonly string filename;

        public FileLockedException(string filename)
        {
            this.filename = filename;
        }

        public string GetFilePath()
        {
            return filename;
        }

        public override string Message
        {
            get
            {
                // Puts the path on its own indented line, using CR LF line breaks.
                return string.Format(".NET Reflector could not delete the file or directory \r\n        {0}\r\nbecause it was locked.\r\n\r\nThis may be because the Visual Studio hosting process is enabled. To disable it, uncheck\r\n        Project->Properties->Debug 'Enable the Visual Studio Hosting Process'", GetFilePath());
            }
        }
    }
}
