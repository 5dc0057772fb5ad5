namespace Reflector.Encoding
{
    using Microsoft.Win32;
    using Reflector.NS040;
    using System.Reflection;

    internal static class VSConnector
    {
        /// <summary>
        /// Records where this program is (value "Path" under the product's user key), so the
        /// Visual Studio add-in installed next to it can start it and send it requests.
        /// </summary>
        public static void ConnectVisualStudio()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPaths.GetRegistryKeyPath()))
            {
                key.SetValue("Path", Assembly.GetEntryAssembly().Location);
            }
        }
    }
}
