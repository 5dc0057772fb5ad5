// Stand-in for the maker's core library (outside code that may not be used), written from its
// callers in 002_NewLifeSSOClient and 003_NewLifeSSOServer: only the members they call.
using System;
using System.Configuration;
using System.Globalization;

namespace NewLife.Configuration
{
    /// <summary>Reads appSettings.</summary>
    public static class Config
    {
        /// <summary>The appSetting converted to T; default(T) when it is absent or empty.</summary>
        public static T GetConfig<T>(String name)
        {
            String value = ConfigurationManager.AppSettings[name];
            if (String.IsNullOrEmpty(value)) return default(T);

            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
