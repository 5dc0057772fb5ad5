// Stand-in for the maker's core library (outside code that may not be used), written from its
// callers in 002_NewLifeSSOClient and 003_NewLifeSSOServer: only the members they call.
using System;
using NewLife.Configuration;

namespace NewLife.Log
{
    /// <summary>Log output: lines go to the console with the time in front.</summary>
    public static class XTrace
    {
        /// <summary>Debug mode, from the appSetting NewLife.Debug.</summary>
        public static Boolean Debug
        {
            get { return Config.GetConfig<Boolean>("NewLife.Debug"); }
        }

        /// <summary>Writes one log line.</summary>
        public static void WriteLine(String msg)
        {
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1}", DateTime.Now, msg);
        }
    }
}
