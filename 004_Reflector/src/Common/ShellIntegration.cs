/*
 * Adds or removes per-user registry entries so that Explorer offers a verb that starts the running
 * program on the chosen file. Install writes one command under each of the three file types and
 * maps the ".reflector" extension to the list type. Uninstall deletes those keys. Whether the
 * integration is present is judged from the verb key of the first type alone.
 */
namespace Reflector.Common
{
    using Microsoft.Win32;
    using System.Reflection;

    /// <summary>
    /// Windows Explorer integration for the current user (HKCU\Software\Classes): an "Open with
    /// .NET Reflector" verb on assembly files and the .reflector list file type, each starting
    /// this program with the file as its argument.
    /// </summary>
    internal static class ShellIntegration
    {
        private const string Classes = @"Software\Classes\";
        private const string Verb = @"\shell\Open with .NET Reflector";
        private const string ListFileType = "Reflector.AssemblyList";
        private static readonly string[] FileTypes = new string[] { "dllfile", "exefile", ListFileType };

        public static void Register()
        {
            InstallShellIntegration();
        }

        public static void Unregister()
        {
            if (IsShellIntegrationInstalled())
            {
                UninstallShellIntegration();
            }
        }

        /// <summary>
        /// Checks only the dllfile verb key. If that key was removed by hand while the others
        /// remain, Unregister treats the integration as absent and leaves the other keys in place.
        /// </summary>
        public static bool IsShellIntegrationInstalled()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Classes + FileTypes[0] + Verb))
            {
                return (key != null);
            }
        }

        public static void InstallShellIntegration()
        {
            // Both the program path and "%1" are quoted. Explorer replaces "%1" with the clicked
            // file, so paths with spaces still arrive as single arguments.
            string command = "\"" + Assembly.GetEntryAssembly().Location + "\" \"%1\"";
            foreach (string fileType in FileTypes)
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Classes + fileType + Verb + @"\command"))
                {
                    // An empty value name writes the key's default value, which is where Explorer
                    // reads a verb's command line.
                    key.SetValue(string.Empty, command);
                }
            }
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Classes + ".reflector"))
            {
                key.SetValue(string.Empty, ListFileType);
            }
        }

        public static void UninstallShellIntegration()
        {
            foreach (string fileType in FileTypes)
            {
                Registry.CurrentUser.DeleteSubKeyTree(Classes + fileType + Verb, false);
            }
            // The whole list-type key is deleted, not only its verb. The false argument makes each
            // delete skip a missing key quietly, so uninstalling twice does not throw.
            Registry.CurrentUser.DeleteSubKeyTree(Classes + ListFileType, false);
            Registry.CurrentUser.DeleteSubKeyTree(Classes + ".reflector", false);
        }
    }
}
