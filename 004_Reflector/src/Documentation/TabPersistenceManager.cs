/*
 * Saves the set of open tabs to an XML file under the default settings path and restores them
 * later. SaveTabs writes one Tab element for each tab whose Tag is a CodeIdentifier with a
 * non-empty identifier. LoadTabs reads the elements back, resolves each identifier through the
 * assembly manager and rebuilds the tab models with TabModelFactory. Each operation raises its
 * Loading or Saving event first and its Loaded or Saved event last, and file and XML errors are
 * swallowed, so the closing event fires even when nothing was read or written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using Reflector.Application.UserInterface.CustomControls;
using Reflector.CodeModel;
using Reflector.EventSupport;
using Reflector.NS040;
using Reflector.Review.Data;

namespace Reflector.Documentation
{
    internal class TabPersistenceManager : ITabPersistenceManager
    {
        private IAssemblyManager assemblyManager;
        private EventHandler<TabPersistenceManagerEvent> loadedTabs;
        private EventHandler loadingTabs;
        private EventHandler<TabPersistenceManagerEvent> savedTabs;
        private EventHandler savingTabs;

        public event EventHandler<TabPersistenceManagerEvent> LoadedTabs
        {
            add { this.loadedTabs += value; }
            remove { this.loadedTabs -= value; }
        }

        public event EventHandler LoadingTabs
        {
            add { this.loadingTabs += value; }
            remove { this.loadingTabs -= value; }
        }

        public event EventHandler<TabPersistenceManagerEvent> SavedTabs
        {
            add { this.savedTabs += value; }
            remove { this.savedTabs -= value; }
        }

        public event EventHandler SavingTabs
        {
            add { this.savingTabs += value; }
            remove { this.savingTabs -= value; }
        }

        /// <summary>
        /// Every identifier read back is resolved against this manager, so null is rejected here
        /// rather than failing later during a load.
        /// </summary>
        internal TabPersistenceManager(IAssemblyManager assemblyManager)
        {
            if (assemblyManager == null)
            {
                throw new ArgumentNullException("assemblyManager", "Cannot create new tab persistence manager with null assembly manager.");
            }

            this.assemblyManager = assemblyManager;
        }

        /// <summary>
        /// tabs must be a non-null collection supplied by the caller: found tabs are appended to it
        /// and its existing contents are kept. selectedTab is replaced only when a resolved tab was
        /// marked selected; if several are, the last one wins. If reading fails partway, tabs added
        /// before the failure remain and LoadedTabs still reports them.
        /// </summary>
        public void LoadTabs(ref ICollection<ITabModel> tabs, ref ITabModel selectedTab)
        {
            this.OnLoadingTabs();

            try
            {
                // FileShare.None makes any other open of the file fail while it is being read.
                using (FileStream fileStream = new FileStream(GetTabFileName(), FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    using (StreamReader streamReader = new StreamReader(fileStream))
                    {
                        using (XmlTextReader xmlReader = new XmlTextReader(streamReader))
                        {
                            // Clearing the resolver stops the reader from fetching external DTDs
                            // or entities that the file references.
                            xmlReader.XmlResolver = null;
                            bool done = false;
                            // The reader starts before the first node (NodeType None), so the
                            // default branch's Read is what begins parsing. Each branch must
                            // either advance the reader or leave it on the next node.
                            while (!done)
                            {
                                switch (xmlReader.NodeType)
                                {
                                    case XmlNodeType.Element:
                                        switch (xmlReader.Name)
                                        {
                                            case "Tab":
                                                {
                                                    // Consumes a whole Tab element in a fixed order:
                                                    // start tag, Identifier, IsSelected, end tag. A
                                                    // missing or reordered child makes the reader throw
                                                    // XmlException, which ends the whole load.
                                                    xmlReader.ReadStartElement("Tab");
                                                    CodeIdentifier tabIdentifier = new CodeIdentifier(xmlReader.ReadElementString("Identifier"));
                                                    bool isSelected = false;
                                                    try
                                                    {
                                                        // ReadElementString has already moved past
                                                        // IsSelected when Parse runs, so a value other than
                                                        // True or False (in any case) only leaves isSelected
                                                        // false and reading goes on.
                                                        isSelected = Boolean.Parse(xmlReader.ReadElementString("IsSelected"));
                                                    }
                                                    catch (FormatException)
                                                    {
                                                    }
                                                    xmlReader.ReadEndElement();
                                                    // An identifier that resolves to null is skipped
                                                    // silently. The reader is already past the Tab
                                                    // element, so continue needs no extra Read.
                                                    object item = tabIdentifier.Resolve(this.assemblyManager, null);
                                                    if (item == null)
                                                    {
                                                        continue;
                                                    }
                                                    ITabModel tab = TabModelFactory.CreateTabModel(item, tabIdentifier);
                                                    tabs.Add(tab);
                                                    if (!isSelected)
                                                    {
                                                        continue;
                                                    }
                                                    selectedTab = tab;
                                                    continue;
                                                }
                                            case "Tabs":
                                                {
                                                    // An empty Tabs element has no matching end tag, so
                                                    // the loop ends here; a file saved with no tabs
                                                    // takes this form.
                                                    if (xmlReader.IsEmptyElement)
                                                    {
                                                        done = true;
                                                    }
                                                    xmlReader.Read();
                                                    break;
                                                }
                                            default:
                                                {
                                                    xmlReader.Read();
                                                    break;
                                                }
                                        }
                                        break;
                                    // Only the closing Tabs tag ends the loop; other end tags are
                                    // stepped over.
                                    case XmlNodeType.EndElement:
                                        if (xmlReader.Name == "Tabs")
                                        {
                                            done = true;
                                        }
                                        xmlReader.Read();
                                        break;
                                    default:
                                        xmlReader.Read();
                                        break;
                                }
                            }
                        }
                    }
                }
            }
            catch (FileNotFoundException)
            {
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (XmlException)
            {
            }

            this.OnLoadedTabs(tabs, selectedTab);
        }

        private static string GetApplicationDataPath()
        {
            return SettingsPaths.GetDefaultSettingsPath();
        }

        private static string GetTabFileName()
        {
            // Load and Save both use this one fixed file name, so there is a single saved tab set
            // per settings path.
            return Path.Combine(TabPersistenceManager.GetApplicationDataPath(), "PersistedTabs.xml");
        }

        protected virtual void OnSavingTabs()
        {
            EventHelper.Raise(this, this.savingTabs);
        }

        protected virtual void OnSavedTabs(IEnumerable<ITabModel> tabs, ITabModel selectedTab)
        {
            // Copying the delegate to a local first means an unsubscribe between the null check
            // and the call cannot leave a null to invoke.
            EventHandler<TabPersistenceManagerEvent> savedTabsDelegate = this.savedTabs;
            if (savedTabsDelegate != null)
            {
                savedTabsDelegate(this, new TabPersistenceManagerEvent(tabs, selectedTab));
            }
        }

        protected virtual void OnLoadingTabs()
        {
            EventHelper.Raise(this, this.loadingTabs);
        }

        protected virtual void OnLoadedTabs(ICollection<ITabModel> tabs, ITabModel selectedTab)
        {
            EventHandler<TabPersistenceManagerEvent> loadedTabsDelegate = this.loadedTabs;
            if (loadedTabsDelegate != null)
            {
                loadedTabsDelegate(this, new TabPersistenceManagerEvent(tabs, selectedTab));
            }
        }

        /// <summary>
        /// tabs may be null, which writes an empty Tabs element. Tabs without a CodeIdentifier Tag,
        /// or with an empty identifier, are left out without notice. IsSelected compares by
        /// reference, so selectedTab must be one of the enumerated instances to be marked.
        /// </summary>
        public void SaveTabs(IEnumerable<ITabModel> tabs, ITabModel selectedTab)
        {
            this.OnSavingTabs();

            try
            {
                if (!Directory.Exists(GetApplicationDataPath()))
                {
                    Directory.CreateDirectory(GetApplicationDataPath());
                }

                // FileMode.Create replaces the previous contents rather than merging with them; IO
                // and access errors are swallowed and SavedTabs is still raised.
                using (FileStream fileStream = new FileStream(GetTabFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                {
                    using (StreamWriter streamWriter = new StreamWriter(fileStream))
                    {
                        using (XmlTextWriter xmlWriter = new XmlTextWriter(streamWriter))
                        {
                            xmlWriter.Formatting = System.Xml.Formatting.Indented;

                            xmlWriter.WriteStartElement("Tabs");

                            if (tabs != null)
                            {
                                foreach (ITabModel tab in tabs)
                                {
                                    CodeIdentifier tabIdentifier = tab.Tag as CodeIdentifier;
                                    if ((tabIdentifier != null) && (!String.IsNullOrEmpty(tabIdentifier.Identifier)))
                                    {
                                        xmlWriter.WriteStartElement("Tab");
                                        xmlWriter.WriteElementString("Identifier", tabIdentifier.Identifier);
                                        // bool.ToString gives True or False, which Boolean.Parse
                                        // in LoadTabs accepts.
                                        xmlWriter.WriteElementString("IsSelected", (tab == selectedTab).ToString(CultureInfo.InvariantCulture));
                                        xmlWriter.WriteEndElement();
                                    }
                                }
                            }

                            // With no Tab children the writer closes this as an empty element, the
                            // case LoadTabs detects through IsEmptyElement.
                            xmlWriter.WriteEndElement();
                        }
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            this.OnSavedTabs(tabs, selectedTab);
        }

        public bool HasSavedTabs
        {
            // Checks only that the file exists, not its content, so LoadTabs may still find no
            // tabs.
            get { return File.Exists(GetTabFileName()); }
        }
    }
}
