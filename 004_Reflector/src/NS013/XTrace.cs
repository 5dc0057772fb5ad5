namespace Reflector.NS013
{
    using System.Diagnostics;
    using System.Globalization;

    /// <summary>
    /// Logs each user action the browser and commands perform; the number names the action.
    /// </summary>
    internal static class XTrace
    {
        public static void WriteLog(uint action)
        {
            Trace.WriteLine(action.ToString(CultureInfo.InvariantCulture), "XTrace");
        }
    }
}
