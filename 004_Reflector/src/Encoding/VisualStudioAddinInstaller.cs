/*
 * Installs, detects and removes a Visual Studio add-in for the current user by writing an XML
 * add-in manifest into each detected Visual Studio version's per-user Addins folder. A version is
 * detected through registry keys under both the machine and user hives, located by
 * OpenVisualStudioKey. The add-in counts as installed only when its manifest exists and names the
 * add-in assembly next to the running application. HasChanges writes the manifest for each
 * detected version that lacks it and then calls VSConnector, while Commit deletes the manifest
 * wherever it is present and clears caches. Initialize separately records the product version in a
 * registry marker list.
 */
namespace Reflector.Encoding
{
    using Reflector.AddinInstallation;
    using Reflector.NS040;
    using System;
    using System.Collections;
    using System.IO;
    using System.Reflection;
    using System.Security;
    using System.Text;
    using System.Windows.Forms;
    using System.Xml;
    using Microsoft.Win32;

    internal class VisualStudioAddinInstaller : IAddinInstaller
    {
        /// <summary>
        /// IsRegistered returns this value, and Initialize does its registry work only while it is
        /// true.
        /// </summary>
        private bool registered = true;

        public void Initialize()
        {
            if (this.IsRegistered())
            {
                string versionName = ProductVersionInfo.GetProductVersion();
                // A SecurityException is ignored silently, while IO and access failures are shown
                // to the user. None of these exceptions reach the caller.
                try
                {
                    // CreateSubKey opens the key or creates it if it is absent, so the marker can
                    // be written on a first run.
                    RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPaths.GetRegistryKeyPath());
                    object existingValue = key.GetValue("FirstRunHappenedForEAP");
                    // Versions are wrapped in bars so that one version is not matched as part of
                    // another. For example, an existing value "|1.0|" with version 2.0 gives
                    // "|2.0||1.0|", and running 2.0 again finds its marker and writes nothing.
                    string marker = "|" + versionName + "|";
                    if ((existingValue == null) || (existingValue.ToString().IndexOf(marker) < 0))
                    {
                        string newValue = marker + ((existingValue == null) ? "" : existingValue.ToString());
                        // New markers are prepended and the total is cut to 100 characters, so the
                        // oldest entries are the ones dropped.
                        key.SetValue("FirstRunHappenedForEAP", newValue.Substring(0, Math.Min(newValue.Length, 100)));
                    }
                }
                catch (SecurityException)
                {
                }
                catch (IOException ioException)
                {
                    ShowInstallationError(ioException);
                }
                catch (UnauthorizedAccessException accessException)
                {
                    ShowInstallationError(accessException);
                }
            }
        }

        public bool IsRegistered()
        {
            return this.registered;
        }

        public void Register(VisualStudioVersion version)
        {
            // VS2008 gives "9.0" for the host version element. An unlisted enum value throws here,
            // before anything is written.
            string versionNumber = GetVersionNumber(version);
            XmlDocument document = new XmlDocument();
            document.AppendChild(document.CreateXmlDeclaration("1.0", "UTF-8", "no"));
            // Every element is created in this namespace, and PointsToAddinAssembly uses the same
            // namespace later to find the Assembly element.
            string namespaceURI = "http://schemas.microsoft.com/AutomationExtensibility";
            XmlElement extensibility = document.CreateElement("Extensibility", namespaceURI);
            document.AppendChild(extensibility);
            XmlElement hostApplication = document.CreateElement("HostApplication", namespaceURI);
            extensibility.AppendChild(hostApplication);
            XmlElement nameElement = document.CreateElement("Name", namespaceURI);
            hostApplication.AppendChild(nameElement);
            nameElement.InnerText = "Microsoft Visual Studio";
            XmlElement versionElement = document.CreateElement("Version", namespaceURI);
            hostApplication.AppendChild(versionElement);
            versionElement.InnerText = versionNumber;
            XmlElement addinElement = document.CreateElement("Addin", namespaceURI);
            extensibility.AppendChild(addinElement);
            XmlElement friendlyName = document.CreateElement("FriendlyName", namespaceURI);
            addinElement.AppendChild(friendlyName);
            friendlyName.InnerText = ".NET Reflector";
            XmlElement description = document.CreateElement("Description", namespaceURI);
            addinElement.AppendChild(description);
            description.InnerText = "Decompile and step through assemblies for which there is no source code.";
            XmlElement aboutBoxDetails = document.CreateElement("AboutBoxDetails", namespaceURI);
            addinElement.AppendChild(aboutBoxDetails);
            aboutBoxDetails.InnerText = "Visual Studio add-in that integrates .NET Reflector into Visual Studio to allow you to seamlessly debug into third-party code and assemblies, even if you don't have the source code for them.\\r\\nVisit www.zalrilio.com for more information.\\r\\nCopyright (c) 2009-2010 ZalriLio Software Inc.";
            XmlElement aboutIconData = document.CreateElement("AboutIconData", namespaceURI);
            addinElement.AppendChild(aboutIconData);
            // The application icon resource is embedded in the manifest as hex text.
            aboutIconData.InnerText = HexConverter.ToHexString(Assembly.GetExecutingAssembly().GetManifestResourceStream("Reflector.Application.Application.ico"));
            XmlElement assemblyElement = document.CreateElement("Assembly", namespaceURI);
            addinElement.AppendChild(assemblyElement);
            string assemblyPath = GetAddinAssemblyPath();
            // This path is what IsAddinInstalled compares against, so a manifest written from a
            // different install location no longer counts as installed.
            assemblyElement.InnerText = assemblyPath;
            XmlElement fullClassName = document.CreateElement("FullClassName", namespaceURI);
            addinElement.AppendChild(fullClassName);
            fullClassName.InnerText = GetConnectClassName(version);
            XmlElement loadBehavior = document.CreateElement("LoadBehavior", namespaceURI);
            addinElement.AppendChild(loadBehavior);
            loadBehavior.InnerText = "1";
            XmlElement commandPreload = document.CreateElement("CommandPreload", namespaceURI);
            addinElement.AppendChild(commandPreload);
            commandPreload.InnerText = "0";
            XmlElement commandLineSafe = document.CreateElement("CommandLineSafe", namespaceURI);
            addinElement.AppendChild(commandLineSafe);
            commandLineSafe.InnerText = "0";
            string addinFilePath = GetAddinFilePath(version);
            // The Addins folder may not exist yet, so it is created before the file.
            // FileMode.Create overwrites any existing manifest.
            Directory.CreateDirectory(Path.GetDirectoryName(addinFilePath));
            using (FileStream stream = new FileStream(addinFilePath, FileMode.Create))
            {
                // The writer emits UTF-8, which matches the encoding stated in the XML
                // declaration.
                XmlWriter writer = new XmlTextWriter(stream, Encoding.UTF8);
                document.WriteTo(writer);
                writer.Close();
            }
            RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPaths.GetRegistryKeyPath(), true);
            if (key != null)
            {
                string[] menuLocator = key.GetValue("AddinMenuLocatorLeft" + versionNumber) as string[];
                // A menu locator value for this version that holds only the "***Deleted***" entry
                // is removed when the add-in is registered again.
                if (((menuLocator != null) && (menuLocator.Length == 1)) && (menuLocator[0] == "***Deleted***"))
                {
                    key.DeleteValue("AddinMenuLocatorLeft" + versionNumber);
                }
            }
            FileChecker.CheckZoneInentifierFileAttributes(assemblyPath);
        }

        /// <summary>
        /// Maps each Visual Studio version detected on the machine to whether the add-in manifest
        /// for it is present. A SecurityException ends the scan and returns the entries found so
        /// far.
        /// </summary>
        public IDictionary GetSettings()
        {
            Hashtable hashtable = new Hashtable();
            try
            {
                foreach (VisualStudioVersion version in Enum.GetValues(typeof(VisualStudioVersion)))
                {
                    if (IsVisualStudioInstalled(version))
                    {
                        hashtable.Add(version, IsAddinInstalled(version));
                    }
                }
            }
            catch (SecurityException)
            {
            }
            return hashtable;
        }

        /// <summary>
        /// Counts the detected versions that have the add-in. A SecurityException stops the count
        /// and returns the total reached so far.
        /// </summary>
        public int GetInstalledCount()
        {
            int count = 0;
            try
            {
                foreach (VisualStudioVersion version in Enum.GetValues(typeof(VisualStudioVersion)))
                {
                    if ((IsVisualStudioInstalled(version) && IsAddinInstalled(version)))
                    {
                        count++;
                    }
                }
            }
            catch (SecurityException)
            {
            }
            return count;
        }

        /// <summary>
        /// Deletes the manifest only when it exists and points at this application's add-in
        /// assembly, so a manifest for another location is left alone.
        /// </summary>
        public void Unregister(VisualStudioVersion version)
        {
            if (IsAddinInstalled(version))
            {
                File.Delete(GetAddinFilePath(version));
            }
        }

        /// <summary>
        /// Removes the manifest from every detected version that has it, then clears caches and
        /// ignores any failure from that cleanup.
        /// </summary>
        public void Commit()
        {
            foreach (VisualStudioVersion version in Enum.GetValues(typeof(VisualStudioVersion)))
            {
                if ((IsVisualStudioInstalled(version) && IsAddinInstalled(version)))
                {
                    this.Unregister(version);
                }
            }
            try
            {
                CacheCleaner.ClearAll();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Registers the add-in for every detected version that lacks it and returns true if at
        /// least one was registered. VSConnector.ConnectVisualStudio runs in either case.
        /// </summary>
        public bool HasChanges()
        {
            bool flag = false;
            foreach (VisualStudioVersion version in Enum.GetValues(typeof(VisualStudioVersion)))
            {
                if (IsVisualStudioInstalled(version) && !IsAddinInstalled(version))
                {
                    this.Register(version);
                    flag = true;
                }
            }
            VSConnector.ConnectVisualStudio();
            return flag;
        }

        private static string GetAddinAssemblyPath()
        {
            // The add-in assembly is expected in the same folder as the entry assembly.
            return Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "ZalriLio.Reflector.Addin.dll");
        }

        private static void ShowInstallationError(Exception exception)
        {
            MessageBox.Show(string.Format("The .NET Reflector Visual Studio add-in installation failed due to the following exception:\r\n{0}", exception.Message));
        }

        /// <summary>
        /// Each supported version maps to its own connect class name in the add-in assembly. Any
        /// other value throws.
        /// </summary>
        private static string GetConnectClassName(VisualStudioVersion version)
        {
            switch (version)
            {
                case VisualStudioVersion.VS2005:
                    return "ZalriLio.Reflector.Addin.Connect";

                case VisualStudioVersion.VS2008:
                    return "ZalriLio.Reflector.Addin.Connect9";

                case VisualStudioVersion.VS2010:
                    return "ZalriLio.Reflector.Addin.Connect10";
            }
            throw new ArgumentOutOfRangeException("version");
        }

        /// <summary>
        /// For example, VS2010 gives "10.0", which is used both as the manifest host version and as
        /// the registry subkey name in OpenVisualStudioKey.
        /// </summary>
        private static string GetVersionNumber(VisualStudioVersion version)
        {
            switch (version)
            {
                case VisualStudioVersion.VS2005:
                    return "8.0";

                case VisualStudioVersion.VS2008:
                    return "9.0";

                case VisualStudioVersion.VS2010:
                    return "10.0";
            }
            throw new ArgumentOutOfRangeException("version");
        }

        /// <summary>
        /// Returns null when the per-user Visual Studio key is missing. Otherwise it returns the
        /// manifest path inside the Addins folder under the VisualStudioLocation value.
        /// </summary>
        private static string GetAddinFilePath(VisualStudioVersion version)
        {
            RegistryKey key = OpenVisualStudioKey(version, Registry.CurrentUser);
            if (key == null)
            {
                return null;
            }
            return Path.Combine(Path.Combine((string)key.GetValue("VisualStudioLocation"), "Addins"), "ZalriLio.Reflector.Addin");
        }

        private static bool IsAddinInstalled(VisualStudioVersion version)
        {
            string path = GetAddinFilePath(version);
            // File.Exists returns false for a null path, so a missing registry key reads as not
            // installed.
            return (File.Exists(path) && PointsToAddinAssembly(path));
        }

        private static bool PointsToAddinAssembly(string path)
        {
            XmlDocument document = new XmlDocument();
            // With no resolver set, loading does not fetch any external DTDs or entities that the
            // manifest references.
            document.XmlResolver = null;
            document.Load(path);
            XmlNamespaceManager namespaceManager = new XmlNamespaceManager(document.NameTable);
            namespaceManager.AddNamespace("mns", "http://schemas.microsoft.com/AutomationExtensibility");
            // Compares the exact Assembly text with the current add-in path using ordinal string
            // equality, so any difference in case or separators counts as a mismatch.
            return (document.SelectSingleNode("/mns:Extensibility/mns:Addin/mns:Assembly", namespaceManager).InnerText == GetAddinAssemblyPath());
        }

        /// <summary>
        /// A version counts as installed only when the machine key has ApplicationID and the user
        /// key has VisualStudioLocation. GetAddinFilePath depends on the latter value.
        /// </summary>
        private static bool IsVisualStudioInstalled(VisualStudioVersion version)
        {
            RegistryKey machineKey = OpenVisualStudioKey(version, Registry.LocalMachine);
            bool hasApplicationId = (machineKey != null) && (machineKey.GetValue("ApplicationID") != null);
            RegistryKey userKey = OpenVisualStudioKey(version, Registry.CurrentUser);
            bool hasLocation = (userKey != null) && (userKey.GetValue("VisualStudioLocation") != null);
            return (hasApplicationId && hasLocation);
        }

        private static RegistryKey OpenVisualStudioKey(VisualStudioVersion version, RegistryKey root)
        {
            string versionNumber = GetVersionNumber(version);
            // The Wow6432Node path, where 32-bit applications' keys appear on 64-bit Windows, is
            // tried first, then the regular path. The first key found is returned, or null if
            // neither exists.
            RegistryKey key = root.OpenSubKey(@"SOFTWARE\Wow6432Node\Microsoft\VisualStudio\" + versionNumber);
            if (key == null)
            {
                key = root.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\" + versionNumber);
            }
            return key;
        }
    }
}
