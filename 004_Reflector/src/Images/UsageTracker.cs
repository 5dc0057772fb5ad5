using System.Diagnostics;

namespace Reflector.Images
{
    /// <summary>
    /// Logs which feature, add-in or language was used to the trace listeners (category
    /// "Usage"); nothing leaves the machine.
    /// </summary>
    internal static class UsageTracker
    {
        private static string lastLanguage;

        public static void Track(string feature)
        {
            Trace.WriteLine(feature, "Usage");
        }

        public static void LogEvent(string feature)
        {
            Track(feature);
        }

        public static void TrackFeature(string feature)
        {
            Track(feature);
        }

        public static void TrackAddIn(string fileName)
        {
            Track("AddIn:" + fileName);
        }

        /// <summary>
        /// Called on every refresh of the disassembler, so only a change of language is logged.
        /// </summary>
        public static void TrackLanguage(string language, IConfigurationManager configurationManager)
        {
            if (language != lastLanguage)
            {
                lastLanguage = language;
                Track("Language:" + language);
            }
        }
    }
}
