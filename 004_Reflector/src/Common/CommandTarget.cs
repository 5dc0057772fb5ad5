/*
 * Builds and runs the main application window and serves as its service container and command
 * handler. The constructor parses command-line switches and either forwards work to a running
 * instance, shows usage, registers or unregisters shell integration, or builds the services and
 * controls into the table that GetService reads. WindowManager_Load then opens lists and files
 * named on the command line, and WindowManager_Closed writes tabs, language, add-ins, assembly
 * locations and configuration back. Messages from other instances wait in pendingMessages until
 * loading or a refresh ends, then replay through ProcessMessage; menu buttons route command
 * strings back into Execute and QueryStatus.
 */
namespace Reflector.Common {
   using Reflector.Review.Data;
   /// <summary>
   /// Acts both as a command target and as the IServiceProvider handed to the browser, plugin
   /// manager and package it creates. Each service is registered once under its interface type, and
   /// registering the same type twice would make Hashtable.Add throw ArgumentException.
   /// </summary>
   internal class CommandTarget : Reflector.Application.ICommandTarget, System.IDisposable, System.IServiceProvider {
      /// <summary>
      /// Loaded from configurationFile early in the constructor, before any section is read. Each
      /// component reads its own named section (AssemblyBrowser, Disassembler, AssemblyCache and so
      /// on), and WindowManager_Closed saves the whole store back last.
      /// </summary>
      private ConfigurationStore configurationManager;
      /// <summary>
      /// Main window. The share and help paths never set it, and the register and unregister paths
      /// set it back to null, so Run skips the message loop in those cases; Dispose clears it as
      /// well.
      /// </summary>
      private IWindowManager frm;
      private Reflector.Browser.AssemblyBrowserTreeView assemblyBrowser;
      private Reflector.Documentation.IFontFormatter formatter;
      /// <summary>
      /// Non-null means incoming messages are being queued. It is created at construction and by
      /// RefreshAll, then swapped out for null by ProcessQueuedMessages, after which
      /// WindowManager_Message handles each message at once.
      /// </summary>
      private System.Collections.IList pendingMessages;
      private Reflector.Documentation.ProBannerPanel proBanner;
      /// <summary>
      /// Keyed by interface Type. GetService returns null for a type that was never added, because
      /// the Hashtable indexer yields null for a missing key.
      /// </summary>
      private System.Collections.IDictionary services = new System.Collections.Hashtable();
      /// <summary>
      /// Empty until the constructor picks the /configuration value or a derived .cfg path;
      /// SaveConfiguration writes back to the same path.
      /// </summary>
      private string configurationFile = string.Empty;
      /// <summary>
      /// Returned by QueryStatus for Application.Refresh. The Refresh button and menu item are
      /// therefore disabled while RefreshAll or ShowOptions is reloading assemblies.
      /// </summary>
      private bool refreshEnabled = true;
      /// <summary>
      /// Replaced in the constructor before anything else. Global mode unlocks /register, /select
      /// at startup, add-in loading and the add-in dialog.
      /// </summary>
      private Reflector.NS040.DistributionMode distributionMode = Reflector.NS040.DistributionMode.Local;
      /// <summary>
      /// A null windowManager creates an FrmMain. Setting lightweight skips bookmarks, plugins, the
      /// tool windows, the menu and toolbar contents and add-ins. The browser, the preview and the
      /// language and assembly services are still built.
      /// </summary>
      internal CommandTarget(IWindowManager windowManager, bool lightweight) {
         this.distributionMode = Reflector.NS040.ProductVersionInfo.GetDistributionMode((object)null);
         // Only Global and Download continue. Any other mode, the field's initial Local among
         // them, ends the process with exit code -1 before any window exists.
         switch (this.distributionMode) {
            case Reflector.NS040.DistributionMode.Global: break;
            case Reflector.NS040.DistributionMode.Download: break;
            default: System.Environment.Exit(-1); break;
         }

         // Queueing starts before the message handler is attached. Any message another instance
         // sends while the window is loading therefore waits until WindowManager_Load has opened
         // the startup assemblies.
         this.BeginQueueingMessages();
         // Path of the module that defines IPackage, from which the default configuration name
         // comes; e.g. a module at C:\Tools\App.exe gives C:\Tools\App.cfg.
         string modulePath = typeof(IPackage).Module.FullyQualifiedName;
         // With /share and a running instance available, the arguments are forwarded and nothing
         // else is built, so frm stays null and Run returns at once. If no instance answers,
         // startup continues normally except that /configuration is ignored. GetArgument throws
         // InvalidOperationException when a switch appears more than once.
         if (this.GetArgument("share") != null && this.SendToRunningInstance()) {

         }
         else if (this.GetArgument("help") != null) {
            System.IO.StringWriter writer;
            // The usage text is built with the invariant culture and shown without an owner
            // window, since none exists at this point.
            using (writer = new System.IO.StringWriter((System.IFormatProvider)System.Globalization.CultureInfo.InvariantCulture)) {
               writer.WriteLine("Usage:");
               writer.WriteLine("Reflector.exe [options] [assemblies]");
               writer.WriteLine();
               writer.WriteLine("Options:");
               writer.WriteLine("/register - Register Visual Studio and Windows integration");
               writer.WriteLine("/unregister - Unregister Visual Studio and Windows integration");
               writer.WriteLine("/select:<identifier> - Select item in browser");
               writer.WriteLine("/fontname:<name> - Use specified font name");
               writer.WriteLine("/fontsize:<size> - Use specified font size");
               writer.WriteLine("/configuration:<file> - Use configuration file name");
               writer.WriteLine("/help - Show this help message");
               System.Windows.Forms.MessageBox.Show((System.Windows.Forms.IWin32Window)null, writer.ToString(), Reflector.Common.StringTable.GetString("ApplicationName"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
            }

         }
         else {
            // /install:<path> deletes that file and its .config companion before startup
            // continues.
            if (this.GetArgument("install") != null) {
               string installerPath = this.GetArgument("install");
               bool retry = true;
               int attempts = 10;
               // Makes up to 10 attempts, 100 ms apart, while deletion fails with IOException or
               // UnauthorizedAccessException. Other exceptions escape the constructor. After the
               // tenth failure, startup goes on with the files left in place.
               while (retry && attempts > 0) {
                  retry = false;
                  attempts--;
                  try {
                     if (System.IO.File.Exists(installerPath)) {
                        System.IO.File.Delete(installerPath);
                     }

                     string installerConfigPath = installerPath + ".config";
                     if (System.IO.File.Exists(installerConfigPath)) {
                        System.IO.File.Delete(installerConfigPath);
                     }
                  }
                  catch (System.IO.IOException) {
                     retry = true;
                  }
                  catch (System.UnauthorizedAccessException) {
                     retry = true;
                  }

                  if (retry) {
                     System.Threading.Thread.Sleep(100);
                  }
               }
            }

            // Compatible mode is forced by /compatible or chosen when the Mono.Runtime type can be
            // loaded. It uses CommandBarManager2 on the form with a menu bar only, and a
            // PlainTextView instead of DisassemblyView.
            bool compatible = this.GetArgument("compatible") != null || (object)System.Type.GetType("Mono.Runtime") != null;
            // Reaching here with /share means no running instance answered; in that case
            // /configuration is skipped and the default configuration path is used.
            if (this.GetArgument("share") == null) {
               this.configurationFile = this.GetArgument("configuration");
            }

            // Fallback order: a .cfg beside the module if it exists, else the same file name in
            // the default settings folder. E.g. App.exe with no App.cfg beside it gives App.cfg
            // inside the settings path.
            if (this.configurationFile == null || this.configurationFile.Length == 0) {
               this.configurationFile = System.IO.Path.ChangeExtension(modulePath, ".cfg");
               if (!System.IO.File.Exists(this.configurationFile)) {
                  this.configurationFile = System.IO.Path.Combine(Reflector.NS040.SettingsPaths.GetDefaultSettingsPath(), System.IO.Path.GetFileNameWithoutExtension(modulePath) + ".cfg");
               }
            }

            // Every /execute value, in command-line order, is queued and published under the
            // IWindowDescriptor type for other components to read.
            StringQueue executeQueue = new StringQueue();
            executeQueue.Add((System.Collections.Generic.IEnumerable<string>)this.GetArguments("execute"));
            this.services.Add(typeof(Reflector.Images.IWindowDescriptor), executeQueue);
            // The store is registered and loaded before any component is created, because each
            // later step reads its section from it.
            this.configurationManager = new ConfigurationStore();
            this.services.Add(typeof(IConfigurationManager), this.configurationManager);
            this.configurationManager.Load(this.configurationFile);
            IPropertyPageManager propertyPageManager = new PropertyPageManager();
            this.services.Add(typeof(IPropertyPageManager), propertyPageManager);
            // The proxy page goes in first. In the full UI path, three more pages are later
            // inserted at index 0, leaving the order Language, Browser, Appearance, Proxy.
            propertyPageManager.OptionsPages.Add(new ProxyPropertyPage(this.configurationManager));
            // One history object is published under both history interfaces, so both kinds of
            // consumer share the same state.
            Reflector.History.DelegatingHistory<Reflector.Application.UserInterface.CustomControls.ITabModel> history = new Reflector.History.DelegatingHistory<Reflector.Application.UserInterface.CustomControls.ITabModel>();
            this.services.Add(typeof(Reflector.Application.UserInterface.History.IHistory<Reflector.Application.UserInterface.CustomControls.ITabModel>), (object)history);
            this.services.Add(typeof(Reflector.History.IHistoryAware<Reflector.Application.UserInterface.CustomControls.ITabModel>), (object)history);
            // The router starts with this instance as its first target and the disassembler panel
            // joins it later. Every menu and toolbar command goes through it.
            CommandRouter commandRouter = new CommandRouter();
            this.services.Add(typeof(ICommandRouter), commandRouter);
            commandRouter.AddTarget(this);
            this.frm = windowManager != null ? windowManager : (IWindowManager)new Reflector.Documentation.FrmMain();
            this.services.Add(typeof(IWindowManager), this.frm);
            // Load and Closed handlers are attached here, so the startup loading and the saving of
            // state happen only when the window actually opens and closes.
            this.frm.Closed += new System.EventHandler(this.WindowManager_Closed);
            this.frm.Load += new System.EventHandler(this.WindowManager_Load);
            Reflector.Encoding.VisualStudioAddinInstaller addinInstaller = new Reflector.Encoding.VisualStudioAddinInstaller();
            this.services.Add(typeof(Reflector.Encoding.IAddinInstaller), addinInstaller);
            Reflector.Encoding.IAddinInstaller registerInstaller;
            // /register is honored only in Global mode. It registers shell integration, calls
            // HasChanges on the add-in installer and drops frm so no window opens. In Download
            // mode, /register is ignored and startup moves on to the /unregister check and then
            // the normal window.
            if (this.GetArgument("register") != null && this.distributionMode == Reflector.NS040.DistributionMode.Global) {
               ShellIntegration.Register();
               registerInstaller = this.GetService(typeof(Reflector.Encoding.IAddinInstaller)) as Reflector.Encoding.IAddinInstaller;
               if (registerInstaller != null) {
                  registerInstaller.HasChanges();
               }

               this.frm = null;
            }
            else {
               Reflector.Encoding.IAddinInstaller unregisterInstaller;
               // /unregister works in every distribution mode that got this far. It removes shell
               // integration, commits the installer and likewise leaves no window to run.
               if (this.GetArgument("unregister") != null) {
                  ShellIntegration.Unregister();
                  unregisterInstaller = this.GetService(typeof(Reflector.Encoding.IAddinInstaller)) as Reflector.Encoding.IAddinInstaller;
                  if (unregisterInstaller != null) {
                     unregisterInstaller.Commit();
                  }

                  this.frm = null;
               }
               else {
                  ICommandBarManager commandBarManager = null;
                  // This path requires frm to be a Form, because the command bar manager attaches
                  // to it directly; no toolbar is created in this mode.
                  if (compatible) {
                     System.Windows.Forms.Form form = (System.Windows.Forms.Form)this.frm;
                     commandBarManager = new CommandBarManager2(form);
                     this.services.Add(typeof(ICommandBarManager), commandBarManager);
                     commandBarManager.CommandBars.AddMenuBar("MenuBar");
                  }
                  else {
                     // Non-compatible mode builds both a menu bar and a toolbar and hosts the
                     // manager itself as a control in the window.
                     commandBarManager = new CommandBarManager();
                     this.services.Add(typeof(ICommandBarManager), commandBarManager);
                     commandBarManager.CommandBars.AddMenuBar("MenuBar");
                     commandBarManager.CommandBars.AddToolBar("ToolBar");
                     this.frm.CommandBarManager = (System.Windows.Forms.Control)commandBarManager;
                  }

                  // The browser receives this instance as its service provider and shares the
                  // AssemblyBrowser configuration section with the visibility settings below.
                  // Dropped files reach it through the two drag handlers.
                  this.assemblyBrowser = new Reflector.Browser.AssemblyBrowserTreeView(this);
                  this.services.Add(typeof(IAssemblyBrowser), this.assemblyBrowser);
                  this.assemblyBrowser.SetConfiguration(this.configurationManager["AssemblyBrowser"]);
                  this.assemblyBrowser.TabIndex = 0;
                  this.assemblyBrowser.Dock = System.Windows.Forms.DockStyle.Fill;
                  this.assemblyBrowser.AllowDrop = true;
                  this.assemblyBrowser.DragEnter += new System.Windows.Forms.DragEventHandler(this.AssemblyBrowser_DragEnter);
                  this.assemblyBrowser.DragDrop += new System.Windows.Forms.DragEventHandler(this.AssemblyBrowser_DragDrop);
                  this.assemblyBrowser.ActiveItemChanged += new System.EventHandler<AssemblyTreeViewActiveItemChangedEventArgs>(this.AssemblyBrowser_ActiveItemChanged);
                  // Both formatter kinds report item selection back through
                  // Formatter_ItemSelected, which makes the clicked item active in the browser.
                  if (compatible) {
                     this.formatter = new Reflector.Documentation.PlainTextView();
                     this.formatter.AddProgressHandler(new ItemSelectionEventHandler(this.Formatter_ItemSelected));
                  }
                  else {
                     this.formatter = new Reflector.Documentation.DisassemblyView(commandBarManager, true);
                     this.formatter.AddProgressHandler(new ItemSelectionEventHandler(this.Formatter_ItemSelected));
                  }

                  // Only an FrmMain gets the WindowManager configuration and the message hook for
                  // other instances. A caller-supplied window manager of another type receives no
                  // such messages.
                  Reflector.Documentation.FrmMain mainForm = this.frm as Reflector.Documentation.FrmMain;
                  if (mainForm != null) {
                     mainForm.ApplyConfiguration(this.configurationManager["WindowManager"]);
                     mainForm.AddMessageHandler(new Reflector.Documentation.MessageEventHandler(this.WindowManager_Message));
                  }

                  // WinForms docks controls in reverse of their collection order. The
                  // bottom-docked formatter is placed first, with the splitter above it. The
                  // browser, kept first in the array, then fills what is left. The formatter
                  // starts 140 pixels high.
                  System.Windows.Forms.Splitter splitter = new System.Windows.Forms.Splitter();
                  splitter.Dock = System.Windows.Forms.DockStyle.Bottom;
                  splitter.BorderStyle = System.Windows.Forms.BorderStyle.None;
                  this.proBanner = new Reflector.Documentation.ProBannerPanel();
                  this.proBanner.AddClosed(new System.EventHandler(this.ProBanner_Closed));
                  System.Windows.Forms.Control formatterControl = (System.Windows.Forms.Control)this.formatter;
                  formatterControl.Dock = System.Windows.Forms.DockStyle.Bottom;
                  formatterControl.Size = new System.Drawing.Size(100, 140);
                  // The container never takes tab focus itself and passes any focus it receives to
                  // the browser.
                  System.Windows.Forms.Control content = new System.Windows.Forms.Control();
                  content.TabStop = false;
                  content.GotFocus += new System.EventHandler(this.Content_GotFocus);
                  content.Dock = System.Windows.Forms.DockStyle.Fill;
                  content.Controls.AddRange(new System.Windows.Forms.Control[] {this.assemblyBrowser, splitter, formatterControl, this.proBanner});
                  this.frm.Content = content;
                  // Reading Handle forces the window handle to exist now. This control is passed
                  // below as the ISynchronizeInvoke that marshals assembly resolution onto the UI
                  // thread, and Control.Invoke needs a created handle.
                  System.IntPtr handle = content.Handle;
                  VisibilityConfiguration visibilityConfiguration = new VisibilityConfiguration();
                  visibilityConfiguration.SetConfiguration(this.configurationManager["AssemblyBrowser"]);
                  this.services.Add(typeof(Reflector.CodeModel.IVisibilityConfiguration), visibilityConfiguration);
                  LanguageManager languageManager = new LanguageManager();
                  this.services.Add(typeof(ILanguageManager), (object)languageManager);
                  // Any change of the active language redraws the preview through UpdatePreview.
                  languageManager.ActiveLanguageChanged += new System.EventHandler(this.LanguageManager_ActiveLanguageChanged);
                  TranslatorManager translatorManager = new TranslatorManager(this.configurationManager);
                  this.services.Add(typeof(ITranslatorManager), translatorManager);
                  // Languages are registered in a fixed order, and C# is made active right after
                  // its registration. LoadLanguage later replaces it with the saved choice when
                  // one matches.
                  Reflector.NS048.ILLanguage ilLanguage = new Reflector.NS048.ILLanguage();
                  languageManager.RegisterLanguage(ilLanguage);
                  Reflector.NS048.CSharp csharpLanguage = new Reflector.NS048.CSharp();
                  languageManager.RegisterLanguage(csharpLanguage);
                  languageManager.ActiveLanguage = csharpLanguage;
                  Reflector.NS048.VB vbLanguage = new Reflector.NS048.VB();
                  languageManager.RegisterLanguage(vbLanguage);
                  Reflector.NS048.Delphi delphiLanguage = new Reflector.NS048.Delphi();
                  languageManager.RegisterLanguage(delphiLanguage);
                  Reflector.NS048.Cpp cppLanguage = new Reflector.NS048.Cpp();
                  languageManager.RegisterLanguage(cppLanguage);
                  Reflector.NS048.Oxygene oxygeneLanguage = new Reflector.NS048.Oxygene();
                  languageManager.RegisterLanguage(oxygeneLanguage);
                  Reflector.NS048.FSharp fsharpLanguage = new Reflector.NS048.FSharp();
                  languageManager.RegisterLanguage(fsharpLanguage);
                  // The cache holds the directories searched when references are resolved;
                  // LoadAssemblies fills it from defaults and the AssemblyCache section.
                  Reflector.Metadata.DefaultAssemblyCache assemblyCache = new Reflector.Metadata.DefaultAssemblyCache();
                  this.services.Add(typeof(Reflector.CodeModel.IAssemblyCache), (object)assemblyCache);
                  // The resolver loads what it finds through a MyAssemblyManager wrapper, so a
                  // referenced file that differs from a loaded assembly triggers the same replace
                  // prompt as a user load. It runs its dialogs on the UI thread through content.
                  Reflector.CodeModel.IAssemblyManager2 assemblyManager = new Reflector.Metadata.AssemblyManager2();
                  assemblyManager.Resolver = new CommandTarget.MyAssemblyResolver(this.frm, (System.ComponentModel.ISynchronizeInvoke)content, (Reflector.CodeModel.IAssemblyManager)new CommandTarget.MyAssemblyManager(assemblyManager, this), (Reflector.CodeModel.IAssemblyCache)assemblyCache, this.configurationManager["AssemblyBrowser"]);
                  assemblyManager.AssemblyLoaded += new System.EventHandler(this.AssemblyManager_AssemblyLoaded);
                  assemblyManager.AssemblyUnloaded += new System.EventHandler(this.AssemblyManager_AssemblyUnloaded);
                  this.services.Add(typeof(Reflector.CodeModel.IAssemblyManager), (object)assemblyManager);
                  // Only a full instance gets bookmarks, plugins, tool windows, command bar
                  // contents and add-ins. A lightweight one has empty menus and no IPluginManager
                  // or ISubscriptionSource service.
                  if (!lightweight) {
                     ConfigurationBinder bookmarkManager = new ConfigurationBinder();
                     bookmarkManager.LoadFrom(this.configurationManager["BookmarkManager"]);
                     this.services.Add(typeof(ISubscriptionSource), bookmarkManager);
                     PluginManager pluginManager = new PluginManager(this);
                     this.services.Add(typeof(IPluginManager), pluginManager);
                     // Each tool window is registered under an identifier (BookmarkWindow,
                     // SearchWindow, DisassemblerWindow, AnalyzerWindow). ShowBookmarks,
                     // ShowSearch, RefreshAll and the event handlers look the windows up again by
                     // that same string.
                     Reflector.Images.IWindowFactory windows = this.frm.Windows as Reflector.Images.IWindowFactory;
                     BookmarkListView bookmarkView = new BookmarkListView(bookmarkManager, assemblyCache, assemblyManager, this.assemblyBrowser, this.frm, commandBarManager);
                     ((IWindowCollection)windows).Add("BookmarkWindow", bookmarkView, "Bookmarks");
                     Reflector.Documentation.SearchPanel searchPanel = new Reflector.Documentation.SearchPanel(assemblyManager, this.assemblyBrowser, this.frm, commandBarManager, visibilityConfiguration);
                     ((IWindowCollection)windows).Add("SearchWindow", searchPanel, "Search");
                     Reflector.Documentation.TabPersistenceManager tabPersistenceManager = new Reflector.Documentation.TabPersistenceManager(assemblyManager);
                     this.services.Add(typeof(Reflector.Application.UserInterface.CustomControls.ITabPersistenceManager), (object)tabPersistenceManager);
                     // The disassembler panel gets the shared history, tab persistence and
                     // visibility settings. It joins the router as a second command target next to
                     // this one.
                     Reflector.Documentation.DisassemblerPanel disassemblerPanel = new Reflector.Documentation.DisassemblerPanel(this.assemblyBrowser, assemblyManager, languageManager, translatorManager, commandBarManager, this.configurationManager, history, tabPersistenceManager, compatible);
                     disassemblerPanel.SetVisibilityConfiguration(visibilityConfiguration);
                     commandRouter.AddTarget(disassemblerPanel);
                     windows.Add("DisassemblerWindow", disassemblerPanel, "Disassembler", false, disassemblerPanel);
                     Reflector.Analyzer.FrmAnalyzer analyzer = new Reflector.Analyzer.FrmAnalyzer(this.assemblyBrowser, assemblyManager, commandBarManager, this.frm);
                     ((IWindowCollection)windows).Add("AnalyzerWindow", analyzer, "Analyzer");
                     // Menus and the toolbar are built only after the services they use exist;
                     // BuildToolBar reads the language manager from the services table.
                     this.BuildMenuBar(commandBarManager.CommandBars["MenuBar"]);
                     this.BuildToolBar(commandBarManager.CommandBars["ToolBar"]);
                     // The package loads with this instance as its service provider, so it sees
                     // every service registered up to this point.
                     new Reflector.Resources.MyPackage().Load(this);
                     // Saved add-ins are loaded only in Global mode, while SaveAddIns on close
                     // still writes whatever the plugin manager holds.
                     if (this.distributionMode == Reflector.NS040.DistributionMode.Global) {
                        this.LoadAddIns();
                     }
                  }

                  // Runs for lightweight instances too, restoring the saved active language once
                  // all languages are registered.
                  this.LoadLanguage();
                  // Each insert goes to index 0, so after these three lines the order is Language,
                  // Browser, Appearance, then the earlier Proxy page. The /fontname and /fontsize
                  // values are handed to the appearance page.
                  propertyPageManager.OptionsPages.Insert(0, new AppearancePropertyPage(this.configurationManager, this.frm, this.formatter, this.GetArgument("fontname"), this.GetArgument("fontsize")));
                  propertyPageManager.OptionsPages.Insert(0, new BrowserPropertyPage(this.configurationManager));
                  propertyPageManager.OptionsPages.Insert(0, new LanguagePropertyPage(this.configurationManager, languageManager));
                  // An empty list name gives the bare window title; LoadAssemblies later adds the
                  // active list's name.
                  this.SetWindowTitle(string.Empty);
                  // /exception makes the constructor throw NotSupportedException after the whole
                  // interface has been built.
                  if (this.GetArgument("exception") != null) {
                     throw new System.NotSupportedException();
                  }
                  else {
                     // The idle handler keeps toolbar buttons enabled or disabled. Dispose can
                     // remove it with a fresh delegate, because delegates built from the same
                     // target and method compare equal.
                     System.Windows.Forms.Application.Idle += new System.EventHandler(this.Application_Idle);
                     System.Windows.Forms.Application.AddMessageFilter((System.Windows.Forms.IMessageFilter)new MessageFilter());
                  }
               }
            }
         }
      }

      /// <summary>
      /// Detaches the idle handler and drops references. After this, GetService would dereference a
      /// null table, so no handler that reads services may run afterwards.
      /// </summary>
      public void Dispose() {
         System.Windows.Forms.Application.Idle -= new System.EventHandler(this.Application_Idle);
         this.assemblyBrowser = null;
         this.services = null;
         this.frm = null;
         this.formatter = null;
      }

      /// <summary>
      /// Handles only the Application.* commands the menus bind to. Null and unknown commands are
      /// ignored, and QueryStatus decides separately whether each command is enabled.
      /// </summary>
      public void Execute(string command) {
         if (command != null) {
            switch (command) {
               case "Application.OpenFile":
                  this.OpenFile();
                  break;
               case "Application.OpenCache":
                  this.OpenCache();
                  break;
               case "Application.OpenList":
                  this.OpenList();
                  break;
               case "Application.CloseFile":
                  this.CloseFile();
                  break;
               case "Application.Exit":
                  this.ExitApplication();
                  break;
               case "Application.Bookmark":
                  this.ShowBookmarks();
                  break;
               case "Application.Search":
                  this.ShowSearch();
                  break;
               case "Application.Refresh":
                  this.RefreshAll();
                  break;
               case "Application.AddIns":
                  this.ShowAddIns();
                  break;
               case "Application.Options":
                  this.ShowOptions();
                  break;
               case "Application.InstallVSAddin":
                  // From the menu, no not-installed notice is shown; the banner's close path
                  // passes true instead.
                  this.ShowIntegration(false);
                  break;
               case "Application.HelpTopics":
                  this.ShowHelpTopics();
                  break;
               case "Application.DotNetReflectorSupportForum":
                  this.ShowSupportForum();
                  break;
               case "Application.About":
                  this.ShowAbout();
                  break;
            }
         }
      }

      /// <summary>
      /// Returns null for unregistered types. Callers that cast the result without checking rely on
      /// the service having been registered on the constructor path that ran.
      /// </summary>
      public object GetService(System.Type serviceType) {
         return this.services[serviceType];
      }

      /// <summary>
      /// Keeps keyboard focus on the browser whenever the content container is focused.
      /// </summary>
      private void Content_GotFocus(object sender, System.EventArgs e) {
         this.assemblyBrowser.Focus();
      }

      /// <summary>
      /// Returns the single value of a switch, or null when the switch is absent. A switch without
      /// a colon yields an empty string, so callers test for null to detect presence. Two matching
      /// occurrences throw InvalidOperationException.
      /// </summary>
      private string GetArgument(string option) {
         string[] values = this.GetArguments(option);
         if (values != null) {
            if (values.Length != 1) {
               throw new System.InvalidOperationException();
            }

            return values[0];
         }

         return null;
      }

      /// <summary>
      /// Collects every command-line value whose switch name matches option, or every positional
      /// argument when option is empty. Returns null, not an empty array, when nothing matches.
      /// </summary>
      private string[] GetArguments(string option) {
         System.Collections.ArrayList values = new System.Collections.ArrayList(0);
         string[] args = System.Environment.GetCommandLineArgs();
         // Starts at 1 because element 0 is the program path.
         for (int i = 1; i < args.Length; i++) {
            string argument = args[i];
            string name = string.Empty;
            string value = string.Empty;
            // An argument not starting with / or - is positional: its name is empty and its whole
            // text is the value. A path such as C:\lib\a.dll therefore stays positional even
            // though it contains a colon.
            if (argument[0] != '/' && argument[0] != '-') {
               value = argument;
            }
            else {
               // Only the first colon splits name from value: /select:T:System.String gives name
               // select and value T:System.String.
               int colon = argument.IndexOf(':');
               if (colon == -1) {
                  // Names are lowercased with the invariant culture, so /HELP and /help are the
                  // same switch.
                  name = argument.Substring(1).ToLower(System.Globalization.CultureInfo.InvariantCulture);
                  if (name == "?") {
                     name = "help";
                  }
               }
               else {
                  name = argument.Substring(1, colon - 1).ToLower(System.Globalization.CultureInfo.InvariantCulture);
                  value = argument.Substring(colon + 1);
               }
            }

            // A given name matches any option it is a prefix of: /sel:x counts as select, and /s
            // matches both select and share.
            if (name.Length != 0 && option.StartsWith(name)) {
               values.Add(value);
            }

            // Positional arguments are returned only when the empty option is asked for.
            if (name.Length == 0 && option.Length == 0) {
               values.Add(value);
            }
         }

         if (values.Count != 0) {
            string[] result = new string[values.Count];
            values.CopyTo(result, 0);
            return result;
         }

         return null;
      }

      /// <summary>
      /// Returns the positional arguments whose extension is in the list, in command-line order,
      /// and an empty array rather than null when none match. The extension test is an exact,
      /// case-sensitive string comparison, so A.DLL does not match .dll.
      /// </summary>
      private string[] GetFileArguments(string[] extensions) {
         System.Collections.ArrayList files = new System.Collections.ArrayList();
         string[] arguments = this.GetArguments(string.Empty);
         if (arguments != null) {
            foreach (string argument in arguments) {
               if (System.Array.IndexOf<string>(extensions, System.IO.Path.GetExtension(argument)) != -1) {
                  files.Add(argument);
               }
            }
         }

         {
            string[] result = new string[files.Count];
            files.CopyTo(result, 0);
            return result;
         }
      }

      /// <summary>
      /// Redraws the preview pane for the browser's active item, showing declarations only.
      /// Documentation, attributes, imports and all bodies are switched off on top of the
      /// Disassembler section. Runs whenever the active item or the active language changes.
      /// </summary>
      private void UpdatePreview() {
         Reflector.CodeModel.IVisibilityConfiguration visibility = (Reflector.CodeModel.IVisibilityConfiguration)this.GetService(typeof(Reflector.CodeModel.IVisibilityConfiguration));
         ILanguageManager languageManager = (ILanguageManager)this.GetService(typeof(ILanguageManager));
         IConfigurationManager configurationManager = (IConfigurationManager)this.GetService(typeof(IConfigurationManager));
         IConfiguration configuration = configurationManager["Disassembler"];
         string indentation = configuration.GetProperty("Indentation", "4");
         configuration.GetProperty("Optimization", "2.0");
         this.formatter.SetBold(true);
         // The Indentation setting, default 4, is parsed with the invariant culture; a non-numeric
         // stored value makes this throw FormatException.
         this.formatter.SetFontSize(int.Parse(indentation, (System.IFormatProvider)System.Globalization.CultureInfo.InvariantCulture));
         // The formatter is reset before writing and flushed after, so with no active item the
         // pane ends up empty.
         this.formatter.Reset();
         LanguageWriterConfiguration languageConfiguration = new LanguageWriterConfiguration();
         languageConfiguration.SetBaseConfiguration(configuration);
         languageConfiguration.Visibility = visibility;
         languageConfiguration["ShowDocumentation"] = "false";
         languageConfiguration["ShowCustomAttributes"] = "false";
         languageConfiguration["ShowNamespaceImports"] = "false";
         languageConfiguration["ShowNamespaceBody"] = "false";
         languageConfiguration["ShowTypeDeclarationBody"] = "false";
         languageConfiguration["ShowMethodDeclarationBody"] = "false";
         Reflector.Application.Browser.AssemblyBrowserItem activeView = this.assemblyBrowser.ActiveView;
         if (activeView != null) {
            activeView.Write(this.formatter, languageManager.ActiveLanguage, languageConfiguration);
         }

         this.formatter.Flush();
      }

      /// <summary>
      /// Runs when the main window loads. It shows the window, hides the banner if an add-in is
      /// already installed, opens the startup input, then ends message queueing.
      /// </summary>
      private void WindowManager_Load(object sender, System.EventArgs e) {
         this.frm.Visible = true;
         this.frm.Activate();
         this.UpdateProBanner();
         string[] listFiles;
         string[] assemblyFiles;
         IAssemblyBrowser browser;
         Reflector.CodeModel.IAssemblyCache assemblyCache;
         Reflector.CodeModel.IAssemblyManager2 assemblyManager;
         object item;
         string[] listExtensions = new string[1];
         listExtensions[0] = ".reflector";
         // Assembly lists named on the command line are imported first, each through
         // LoadAssemblyList, which saves and reloads the active list.
         listFiles = this.GetFileArguments(listExtensions);
         if (listFiles != null) {
            foreach (string listFile in listFiles) {
               this.LoadAssemblyList(listFile);
            }
         }

         // Loads the active list from configuration before individual files, so files named on the
         // command line are added on top of it.
         this.LoadAssemblies();
         string[] assemblyExtensions = new string[3];
         assemblyExtensions[0] = ".dll";
         assemblyExtensions[1] = ".exe";
         assemblyExtensions[2] = ".netmodule";
         // Each .dll, .exe or .netmodule argument may be a wildcard pattern, which
         // LoadAssemblyFiles expands within its directory.
         assemblyFiles = this.GetFileArguments(assemblyExtensions);
         if (assemblyFiles != null) {
            foreach (string assemblyFile in assemblyFiles) {
               this.LoadAssemblyFiles(assemblyFile);
            }
         }

         // /select is resolved here only in Global mode. Each identifier that resolves becomes the
         // active item in turn, so the last one found stays selected, and each failure shows a
         // message.
         if (this.distributionMode == Reflector.NS040.DistributionMode.Global && this.GetArguments("select") != null) {
            browser = (IAssemblyBrowser)this.GetService(typeof(IAssemblyBrowser));
            assemblyCache = (Reflector.CodeModel.IAssemblyCache)this.GetService(typeof(Reflector.CodeModel.IAssemblyCache));
            assemblyManager = (Reflector.CodeModel.IAssemblyManager2)this.GetService(typeof(Reflector.CodeModel.IAssemblyManager));
            assemblyManager = new CommandTarget.MyAssemblyManager(assemblyManager, this);
            foreach (string identifier in this.GetArguments("select")) {
               item = new CodeIdentifier(identifier).Resolve(assemblyManager, assemblyCache);
               if (item != null) {
                  browser.ActiveItem = item;
               }
               else {
                  System.Windows.Forms.MessageBox.Show((System.Windows.Forms.IWin32Window)(this.frm as Reflector.Documentation.FrmMain), string.Format(".NET Reflector could not resolve {0}", (object)identifier), ".NET Reflector");
               }
            }
         }

         // Replays messages that arrived during loading, in arrival order, and turns queueing off.
         this.ProcessQueuedMessages();
      }

      /// <summary>
      /// Returns null when no DisassemblerWindow exists, as in a lightweight instance. The cast
      /// expects that window to hold a DisassemblerPanel.
      /// </summary>
      private Reflector.Documentation.DisassemblerPanel GetDisassemblerPanel() {
         IWindowManager windowManager = (IWindowManager)this.GetService(typeof(IWindowManager));
         IWindow window = windowManager.Windows["DisassemblerWindow"];
         if (window != null) {
            return (Reflector.Documentation.DisassemblerPanel)window.Content;
         }

         return null;
      }

      private void RestoreTabs() {
         Reflector.Documentation.DisassemblerPanel disassemblerPanel = this.GetDisassemblerPanel();
         if (disassemblerPanel != null) {
            disassemblerPanel.RestoreTabs();
         }
      }

      /// <summary>
      /// Order matters here. Windows are hidden first. Tabs, language, add-ins and assembly
      /// locations are then written into the configuration store, and only after that is the store
      /// saved to disk, so every earlier step reaches the file.
      /// </summary>
      private void WindowManager_Closed(object sender, System.EventArgs e) {
         foreach (IWindow window in this.frm.Windows) {
            window.Visible = false;
         }

         this.SaveTabs();
         this.SaveLanguage();
         this.SaveAddIns();
         // Add-ins are saved before they are unloaded, since SaveAddIns reads the plugin list that
         // UnloadAddIns empties.
         this.UnloadAddIns();
         this.SaveAssemblies();
         this.SaveConfiguration();
      }

      /// <summary>
      /// Idempotent: an existing queue, with any messages already waiting in it, is kept.
      /// </summary>
      private void BeginQueueingMessages() {
         if (this.pendingMessages == null) {
            this.pendingMessages = new System.Collections.ArrayList();
         }
      }

      /// <summary>
      /// The list is detached and the field set to null before replay. A message arriving during
      /// replay is then processed directly instead of being appended to the list being walked, and
      /// a nested call finds nothing to replay.
      /// </summary>
      private void ProcessQueuedMessages() {
         if (this.pendingMessages != null) {
            System.Collections.IList messages = this.pendingMessages;
            this.pendingMessages = null;
            for (int i = 0; i < messages.Count; i++) {
               string message = (string)messages[i];
               this.ProcessMessage(message);
            }
         }
      }

      /// <summary>
      /// The message's first line is the command and its second line the argument, e.g.
      /// LoadAssembly followed by a path, or SelectTypeDeclaration followed by a code identifier.
      /// Loads go through a MyAssemblyManager wrapper, and unknown commands are ignored.
      /// </summary>
      private void ProcessMessage(string message) {
         IAssemblyBrowser browser = (IAssemblyBrowser)this.GetService(typeof(IAssemblyBrowser));
         Reflector.CodeModel.IAssemblyCache assemblyCache = (Reflector.CodeModel.IAssemblyCache)this.GetService(typeof(Reflector.CodeModel.IAssemblyCache));
         Reflector.CodeModel.IAssemblyManager2 assemblyManager = (Reflector.CodeModel.IAssemblyManager2)this.GetService(typeof(Reflector.CodeModel.IAssemblyManager));
         assemblyManager = new CommandTarget.MyAssemblyManager(assemblyManager, this);
         System.IO.StringReader reader;
         using (reader = new System.IO.StringReader(message)) {
            string command = reader.ReadLine();
            if (command != null) {
               switch (command) {
                  case "Select":
                  case "SelectTypeDeclaration":
                  case "SelectFieldDeclaration":
                  case "SelectMethodDeclaration":
                  case "SelectPropertyDeclaration":
                  case "SelectEventDeclaration": {
                     // Every Select variant is resolved the same way. On failure, a message names
                     // the identifier, and both the selection and the activation are skipped.
                     CodeIdentifier identifier = new CodeIdentifier(reader.ReadLine());
                     object item = identifier.Resolve(assemblyManager, assemblyCache);
                     if (item == null) {
                        System.Windows.Forms.MessageBox.Show((System.Windows.Forms.IWin32Window)(this.frm as Reflector.Documentation.FrmMain), string.Format(".NET Reflector could not resolve {0}", (object)identifier.Identifier), ".NET Reflector");
                        break;
                     }

                     browser.ActiveItem = item;
                     this.frm.Activate();
                     break;
                  }

                  case "LoadAssembly":
                     // The path may be a wildcard pattern, as with command-line files.
                     this.LoadAssemblyFiles(reader.ReadLine());
                     this.frm.Activate();
                     break;
                  case "UnloadAssembly": {
                     // Environment variables are expanded on both sides before comparing, so
                     // %SystemRoot%\x.dll matches the same file stored under its expanded path;
                     // apart from that, the comparison is exact.
                     string location = System.Environment.ExpandEnvironmentVariables(reader.ReadLine());
                     // Assemblies are walked from the end, so unloading one does not shift the
                     // indexes still to be visited. The inner break stops checking modules of an
                     // assembly that was just unloaded. Any assembly with a module at that
                     // location is unloaded.
                     for (int i = assemblyManager.Assemblies.Count - 1; i >= 0; i--) {
                        for (int j = 0; j < assemblyManager.Assemblies[i].Modules.Count; j++) {
                           if (location == System.Environment.ExpandEnvironmentVariables(assemblyManager.Assemblies[i].Modules[j].Location)) {
                              assemblyManager.Unload(assemblyManager.Assemblies[i]);
                              break;
                           }
                        }
                     }

                     this.frm.Activate();
                     break;
                  }

                  case "LoadAssemblyList":
                     this.LoadAssemblyList(reader.ReadLine());
                     this.frm.Activate();
                     break;
                  case "LoadXap":
                     this.OpenXap(reader.ReadLine());
                     this.frm.Activate();
                     break;
               }
            }
         }
      }

      /// <summary>
      /// Loads the named file into the zipped-package dialog, which is given the unwrapped assembly
      /// manager, and shows the dialog modally over the main window.
      /// </summary>
      private void OpenXap(string fileName) {
         Reflector.CodeModel.IAssemblyManager assemblyManager = (Reflector.CodeModel.IAssemblyManager)this.GetService(typeof(Reflector.CodeModel.IAssemblyManager));
         Reflector.NS058.FrmOpenZippedAssembly dialog = new Reflector.NS058.FrmOpenZippedAssembly(assemblyManager);
         dialog.LoadZipFile(fileName);
         System.Windows.Forms.IWin32Window owner = this.frm as System.Windows.Forms.IWin32Window;
         dialog.ShowDialog(owner);
      }

      private void WindowManager_Message(object sender, Reflector.Documentation.MessageEventArgs e) {
         System.IO.StringReader reader;
         using (reader = new System.IO.StringReader(e.GetMessage())) {
            string command = reader.ReadLine();
            if (command != null) {
               switch (command) {
                  case "Available": {
                     string version;
                     if ((version = reader.ReadLine()) != null) {
                        if (!(version == "4.0.0.0") && !(version == "5.0.0.0")) {
                        }
                        else {
                           e.SetHandled(true);
                        }
                     }

                     break;
                  }

                  case "Select":
                  case "SelectTypeDeclaration":
                  case "SelectFieldDeclaration":
                  case "SelectMethodDeclaration":
                  case "SelectPropertyDeclaration":
                  case "SelectEventDeclaration":
                  case "LoadAssembly":
                  case "UnloadAssembly":
                  case "LoadAssemblyList":
                  case "LoadXap": {
                     if (this.pendingMessages != null) {
                        // The whole message text is queued, so ProcessMessage later parses it
                        // exactly as if it had just arrived.
                        this.pendingMessages.Add(e.GetMessage());
                     }
                     else {
                        this.ProcessMessage(e.GetMessage());
                     }

                     e.SetHandled(true);
                     break;
                  }
               }
            }
         }
      }

      /// <summary>
      /// A missing write permission is ignored silently. Any other failure is reported in a message
      /// box, and the configuration file is left unwritten.
      /// </summary>
      private void SaveConfiguration() {
         try {
            this.configurationManager.Save(this.configurationFile);
         }
         catch (System.UnauthorizedAccessException) {
         }
         catch (System.Exception exception) {
            System.Windows.Forms.MessageBox.Show((System.Windows.Forms.IWin32Window)null, string.Format(System.Globalization.CultureInfo.InvariantCulture, "Error while saving configuration file: {0}", new object[] { exception.Message }), Reflector.Common.StringTable.GetString("ApplicationName"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
         }
      }

      /// <summary>
      /// The banner closes only if the integration dialog was confirmed; passing true asks for a
      /// notice when nothing ends up installed.
      /// </summary>
      private void ProBanner_Closed(object sender, System.EventArgs e) {
         if (this.ShowIntegration(true)) {
            this.proBanner.Close();
         }
      }

      /// <summary>
      /// Each change of the browser's active item redraws the preview.
      /// </summary>
      private void AssemblyBrowser_ActiveItemChanged(object sender, AssemblyTreeViewActiveItemChangedEventArgs e) {
         this.UpdatePreview();
      }

      /// <summary>
      /// Accepts every kind of drag; DragDrop then ignores data that is not a file list.
      /// </summary>
      private void AssemblyBrowser_DragEnter(object sender, System.Windows.Forms.DragEventArgs e) {
         e.Effect = System.Windows.Forms.DragDropEffects.All;
      }

      /// <summary>
      /// Loads each dropped file through MyAssemblyManager, so replacing a different version of an
      /// already loaded assembly asks first.
      /// </summary>
      private void AssemblyBrowser_DragDrop(object sender, System.Windows.Forms.DragEventArgs e) {
         Reflector.CodeModel.IAssemblyManager2 assemblyManager = (Reflector.CodeModel.IAssemblyManager2)this.GetService(typeof(Reflector.CodeModel.IAssemblyManager));
         assemblyManager = new CommandTarget.MyAssemblyManager(assemblyManager, this);
         if (e.Data.GetDataPresent("FileDrop")) {
            string[] fileNames = (string[])e.Data.GetData("FileDrop");
            foreach (string fileName in fileNames) {
               assemblyManager.LoadFile(fileName);
            }
         }
      }

      private void LanguageManager_ActiveLanguageChanged(object sender, System.EventArgs e) {
         this.UpdatePreview();
      }

      /// <summary>
      /// Rebuilds the browser's tree after every load.
      /// </summary>
      private void AssemblyManager_AssemblyLoaded(object sender, System.EventArgs e) {
         this.assemblyBrowser.RefreshAssemblyList();
      }

      /// <summary>
      /// Hides every tool window except the disassembler, then rebuilds the browser's tree.
      /// </summary>
      private void AssemblyManager_AssemblyUnloaded(object sender, System.EventArgs e) {
         foreach (IWindow window in this.frm.Windows) {
            if (this.frm.Windows["DisassemblerWindow"] != window) {
               window.Visible = false;
            }
         }

         this.assemblyBrowser.RefreshAssemblyList();
      }

      /// <summary>
      /// A browser implementing IActiveItemBrowser also receives whether the item should open in a
      /// new tab; any other browser only gets ActiveItem set.
      /// </summary>
      private void Formatter_ItemSelected(object sender, ItemSelectionEventArgs e) {
         IAssemblyBrowser browser = (IAssemblyBrowser)this.GetService(typeof(IAssemblyBrowser));
         Reflector.Images.IActiveItemBrowser activeItemBrowser = browser as Reflector.Images.IActiveItemBrowser;
         if (activeItemBrowser == null) {
            browser.ActiveItem = e.Target;
            return;
         }

         activeItemBrowser.SetActiveItem(e.Target, e.GetNewTab());
      }

      /// <summary>
      /// Every item stores its command string in Value. Clicks go to the router, and Menu_DropDown
      /// refreshes enabled states when a menu opens. Execute here handles only the Application.*
      /// strings, and the others are left to the router's other targets.
      /// </summary>
      private void BuildMenuBar(ICommandBar commandBar) {
         ICommandBarMenu fileMenu = this.AddMenu(commandBar, "File", "&File");
         this.AddButton(fileMenu, CommandBarImages.GetIcon1(), "&Open Assembly...", System.Windows.Forms.Keys.O | System.Windows.Forms.Keys.Control, "Application.OpenFile");
         this.AddButton(fileMenu, null, "Open Global &Assembly Cache...", System.Windows.Forms.Keys.None, "Application.OpenCache");
         this.AddButton(fileMenu, null, "Open Assembly &List...", System.Windows.Forms.Keys.L | System.Windows.Forms.Keys.Control, "Application.OpenList");
         fileMenu.Items.AddSeparator();
         this.AddButton(fileMenu, CommandBarImages.GetIcon2(), "E&xport Assembly Source Code...", System.Windows.Forms.Keys.S | System.Windows.Forms.Keys.Control, "ActiveItem.FileDisassembler");
         fileMenu.Items.AddSeparator();
         this.AddButton(fileMenu, CommandBarImages.GetIcon6(), "&Close Assembly", System.Windows.Forms.Keys.None, "Application.CloseFile");
         fileMenu.Items.AddSeparator();
         this.AddButton(fileMenu, null, "E&xit", System.Windows.Forms.Keys.None, "Application.Exit");
         ICommandBarMenu editMenu = this.AddMenu(commandBar, "Edit", "&Edit");
         this.AddButton(editMenu, null, "Copy Code Identifier", System.Windows.Forms.Keys.C | System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Alt, "AssemblyBrowser.CopyCodeIdentifier");
         ICommandBarMenu viewMenu = this.AddMenu(commandBar, "View", "&View");
         this.AddButton(viewMenu, CommandBarImages.GetIcon17(), "&Back", System.Windows.Forms.Keys.LButton | System.Windows.Forms.Keys.MButton | System.Windows.Forms.Keys.Space | System.Windows.Forms.Keys.Alt, "AssemblyBrowser.GoBack");
         this.AddButton(viewMenu, CommandBarImages.GetIcon18(), "&Forward", System.Windows.Forms.Keys.LButton | System.Windows.Forms.Keys.RButton | System.Windows.Forms.Keys.MButton | System.Windows.Forms.Keys.Space | System.Windows.Forms.Keys.Alt, "AssemblyBrowser.GoForward");
         viewMenu.Items.AddSeparator();
         this.AddButton(viewMenu, null, "&Previous Tab", System.Windows.Forms.Keys.LButton | System.Windows.Forms.Keys.Back | System.Windows.Forms.Keys.Shift | System.Windows.Forms.Keys.Control, "Disassembler.PreviousTab");
         this.AddButton(viewMenu, null, "&Next Tab", System.Windows.Forms.Keys.LButton | System.Windows.Forms.Keys.Back | System.Windows.Forms.Keys.Control, "Disassembler.NextTab");
         viewMenu.Items.AddSeparator();
         this.AddButton(viewMenu, null, "&Close Current Tab", System.Windows.Forms.Keys.F4 | System.Windows.Forms.Keys.Control, "Disassembler.CloseCurrentTab");
         viewMenu.Items.AddSeparator();
         this.AddButton(viewMenu, CommandBarImages.GetIcon19(), "Book&marks", System.Windows.Forms.Keys.F2, "Application.Bookmark");
         viewMenu.Items.AddSeparator();
         this.AddButton(viewMenu, CommandBarImages.GetIcon22(), "&Refresh", System.Windows.Forms.Keys.F5, "Application.Refresh");
         ICommandBarMenu toolsMenu = this.AddMenu(commandBar, "Tools", "&Tools");
         this.AddButton(toolsMenu, CommandBarImages.GetIcon28(), "&Decompile", System.Windows.Forms.Keys.Space, "ActiveItem.ShowDisassembler");
         this.AddButton(toolsMenu, Reflector.EventSupport.ResourceImages.ForAssembly(System.Reflection.Assembly.GetAssembly(typeof(Reflector.Common.CommandTarget)))["Reflector.Images.analyze_16.png"], "&Analyze", System.Windows.Forms.Keys.R | System.Windows.Forms.Keys.Control, "ActiveItem.ShowAnalyzer");
         toolsMenu.Items.AddSeparator();
         this.AddButton(toolsMenu, CommandBarImages.GetIcon12(), "&Search", System.Windows.Forms.Keys.F3, "Application.Search");
         toolsMenu.Items.AddSeparator();
         this.AddButton(toolsMenu, null, "Search &Bing", System.Windows.Forms.Keys.G | System.Windows.Forms.Keys.Control, "ActiveItem.SearchBing");
         this.AddButton(toolsMenu, null, "Search &MSDN", System.Windows.Forms.Keys.M | System.Windows.Forms.Keys.Control, "ActiveItem.SearchMsdn");
         toolsMenu.Items.AddSeparator();
         this.AddButton(toolsMenu, null, "&Add-Ins...", System.Windows.Forms.Keys.None, "Application.AddIns");
         toolsMenu.Items.AddSeparator();
         this.AddButton(toolsMenu, null, "Visual Studio and Windows Explorer &Integration...", System.Windows.Forms.Keys.I | System.Windows.Forms.Keys.Control, "Application.InstallVSAddin");
         this.AddButton(toolsMenu, CommandBarImages.Properties, "&Options...", System.Windows.Forms.Keys.None, "Application.Options");
         ICommandBarMenu helpMenu = this.AddMenu(commandBar, "Help", "&Help");
         this.AddButton(helpMenu, CommandBarImages.GetIcon37(), "&Help Topics", System.Windows.Forms.Keys.F1, "Application.HelpTopics");
         this.AddButton(helpMenu, null, ".NET &Reflector Support Forum", System.Windows.Forms.Keys.None, "Application.DotNetReflectorSupportForum");
         helpMenu.Items.AddSeparator();
         this.AddButton(helpMenu, null, "&About .NET Reflector...", System.Windows.Forms.Keys.None, "Application.About");
      }

      /// <summary>
      /// Repeats several menu commands with the same command strings and shortcuts. It adds combo
      /// boxes for the active language and the Disassembler optimization setting, and does nothing
      /// when there is no toolbar.
      /// </summary>
      private void BuildToolBar(ICommandBar commandBar) {
         if (commandBar != null) {
            LanguageManager languageManager = (LanguageManager)this.GetService(typeof(ILanguageManager));
            this.AddButton(commandBar, CommandBarImages.GetIcon17(), "&Back", System.Windows.Forms.Keys.LButton | System.Windows.Forms.Keys.MButton | System.Windows.Forms.Keys.Space | System.Windows.Forms.Keys.Alt, "AssemblyBrowser.GoBack");
            this.AddButton(commandBar, CommandBarImages.GetIcon18(), "&Forward", System.Windows.Forms.Keys.LButton | System.Windows.Forms.Keys.RButton | System.Windows.Forms.Keys.MButton | System.Windows.Forms.Keys.Space | System.Windows.Forms.Keys.Alt, "AssemblyBrowser.GoForward");
            commandBar.Items.AddSeparator();
            this.AddButton(commandBar, CommandBarImages.GetIcon1(), "&Open...", System.Windows.Forms.Keys.O | System.Windows.Forms.Keys.Control, "Application.OpenFile");
            this.AddButton(commandBar, CommandBarImages.GetIcon2(), "E&xport Assembly Source Code...", System.Windows.Forms.Keys.S | System.Windows.Forms.Keys.Control, "ActiveItem.FileDisassembler");
            this.AddButton(commandBar, CommandBarImages.GetIcon22(), "&Refresh", System.Windows.Forms.Keys.F5, "Application.Refresh");
            commandBar.Items.AddSeparator();
            this.AddButton(commandBar, CommandBarImages.GetIcon28(), "&Decompile", System.Windows.Forms.Keys.Space, "ActiveItem.ShowDisassembler");
            this.AddButton(commandBar, Reflector.EventSupport.ResourceImages.ForAssembly(System.Reflection.Assembly.GetAssembly(typeof(Reflector.Common.CommandTarget)))["Reflector.Images.analyze_16.png"], "&Analyze", System.Windows.Forms.Keys.R | System.Windows.Forms.Keys.Control, "ActiveItem.ShowAnalyzer");
            this.AddButton(commandBar, CommandBarImages.GetIcon12(), "&Search", System.Windows.Forms.Keys.F3, "Application.Search");
            commandBar.Items.AddSeparator();
            this.AddButton(commandBar, CommandBarImages.GetIcon19(), "Book&marks", System.Windows.Forms.Keys.F2, "Application.Bookmark");
            commandBar.Items.AddSeparator();
            commandBar.Items.AddComboBox("Language", new LanguageComboBox(languageManager));
            commandBar.Items.AddComboBox("Language Optimization", new OptimizationComboBox(this.configurationManager["Disassembler"]));
            commandBar.Items.AddSeparator();
            this.AddButton(commandBar, CommandBarImages.Properties, "&Options...", System.Windows.Forms.Keys.None, "Application.Options");
            commandBar.Items.AddSeparator();
         }
      }

      /// <summary>
      /// Every menu created here refreshes its items' enabled state when it drops down.
      /// </summary>
      private ICommandBarMenu AddMenu(ICommandBar commandBar, string identifier, string text) {
         ICommandBarMenu menu = commandBar.Items.AddMenu(identifier, text);
         menu.DropDown += new System.EventHandler(this.Menu_DropDown);
         return menu;
      }

      /// <summary>
      /// Only items whose Value is a string are queried, so separators and other items keep their
      /// state; the status comes from the router.
      /// </summary>
      private void Menu_DropDown(object sender, System.EventArgs e) {
         ICommandBarMenu menu = (ICommandBarMenu)sender;
         ICommandRouter commandRouter = (ICommandRouter)this.GetService(typeof(ICommandRouter));
         foreach (ICommandBarItem item in menu.Items) {
            if (item.Value != null && item.Value is string) {
               string command = (string)item.Value;
               item.Enabled = commandRouter.QueryStatus(command);
            }
         }
      }

      /// <summary>
      /// The command string is attached to the new button so that Button_Click and the status
      /// updaters can find it.
      /// </summary>
      private void AddButton(ICommandBar commandBar, System.Drawing.Image image, string text, System.Windows.Forms.Keys shortcut, string command) {
         commandBar.Items.AddButton(text, image, new System.EventHandler(this.Button_Click), shortcut).Value = (object)command;
      }

      /// <summary>
      /// Clicks on items without a command do nothing; other clicks are executed through the router
      /// rather than by calling Execute directly.
      /// </summary>
      private void Button_Click(object sender, System.EventArgs e) {
         ICommandBarButton button = (ICommandBarButton)sender;
         if (button.Value != null) {
            ICommandRouter commandRouter = (ICommandRouter)this.GetService(typeof(ICommandRouter));
            string command = (string)button.Value;
            commandRouter.Execute(command);
         }
      }

      /// <summary>
      /// Updates only the bar identified as ToolBar on each idle pass, since menus are updated when
      /// they open. The enumerator is disposed in finally, as foreach would do.
      /// </summary>
      private void Application_Idle(object sender, System.EventArgs e) {
         ICommandRouter commandRouter = (ICommandRouter)this.GetService(typeof(ICommandRouter));
         ICommandBarManager commandBarManager = (ICommandBarManager)this.GetService(typeof(ICommandBarManager));
         System.Collections.IEnumerator enumerator = commandBarManager.CommandBars.GetEnumerator();
         try {
            while (enumerator.MoveNext()) {
               ICommandBar commandBar = (ICommandBar)enumerator.Current;
               if (commandBar.Identifier == "ToolBar") {
                  foreach (ICommandBarItem item in commandBar.Items) {
                     if (item.Value != null && item.Value is string) {
                        string command = (string)item.Value;
                        item.Enabled = commandRouter.QueryStatus(command);
                     }
                  }
               }
            }
         }
         finally {
            System.IDisposable disposable = enumerator as System.IDisposable;
            if (disposable != null) {
               disposable.Dispose();
            }
         }

      }

      /// <summary>
      /// Splits path into a directory and a file-name pattern, so C:\lib\*.dll loads every match
      /// and a bare a.dll is looked up in the current directory. Path errors are reported in a
      /// message box and leave the file list empty. Each loaded assembly becomes the active item in
      /// turn, leaving the last one selected.
      /// </summary>
      private void LoadAssemblyFiles(string path) {
         IAssemblyBrowser browser = (IAssemblyBrowser)this.GetService(typeof(IAssemblyBrowser));
         Reflector.CodeModel.IAssemblyManager2 assemblyManager = (Reflector.CodeModel.IAssemblyManager2)this.GetService(typeof(Reflector.CodeModel.IAssemblyManager));
         assemblyManager = new CommandTarget.MyAssemblyManager(assemblyManager, this);
         string directory = string.Empty;
         try {
            directory = System.IO.Path.GetDirectoryName(path);
         }
         catch (System.ArgumentException exception) {
            System.Windows.Forms.MessageBox.Show((System.Windows.Forms.IWin32Window)null, exception.Message, Reflector.Common.StringTable.GetString("ApplicationName"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
         }

         if (directory == null || directory.Length == 0) {
            directory = System.Environment.CurrentDirectory;
         }

         string pattern = string.Empty;
         try {
            pattern = System.IO.Path.GetFileName(path);
         }
         catch (System.ArgumentException exception) {
            System.Windows.Forms.MessageBox.Show((System.Windows.Forms.IWin32Window)null, exception.Message, Reflector.Common.StringTable.GetString("ApplicationName"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
         }

         string[] files = new string[0];
         try {
            files = System.IO.Directory.GetFiles(directory, pattern);
         }
         catch (System.ArgumentException exception) {
            System.Windows.Forms.MessageBox.Show((System.Windows.Forms.IWin32Window)null, exception.Message, Reflector.Common.StringTable.GetString("ApplicationName"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
         }
         catch (System.IO.DirectoryNotFoundException exception) {
            System.Windows.Forms.MessageBox.Show((System.Windows.Forms.IWin32Window)null, exception.Message, Reflector.Common.StringTable.GetString("ApplicationName"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
         }
         catch (System.NotSupportedException exception) {
            System.Windows.Forms.MessageBox.Show((System.Windows.Forms.IWin32Window)null, exception.Message, Reflector.Common.StringTable.GetString("ApplicationName"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
         }
         catch (System.IO.IOException exception) {
            System.Windows.Forms.MessageBox.Show((System.Windows.Forms.IWin32Window)null, exception.Message, Reflector.Common.StringTable.GetString("ApplicationName"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
         }

         foreach (string file in files) {
            Reflector.CodeModel.IAssembly assembly = assemblyManager.LoadFile(file);
            if (assembly != null) {
               browser.ActiveItem = (object)assembly;
            }
         }
      }

      /// <summary>
      /// Saves the current locations first so that switching does not lose them. It then imports
      /// the file into the stored collection, saves that and reloads the assemblies from it.
      /// </summary>
      private void LoadAssemblyList(string fileName) {
         this.SaveAssemblies();
         AssemblyCollection assemblyCollection = new AssemblyCollection();
         assemblyCollection.Load(this.configurationManager);
         assemblyCollection.Import(fileName);
         assemblyCollection.Save(this.configurationManager);
         this.LoadAssemblies();
      }

      /// <summary>
      /// Applies browser and disassembler settings to the assembly manager and rebuilds the cache
      /// directories. It then opens every location in the active list, or asks for a starting set
      /// when that list is empty. A full garbage collection runs before and after.
      /// </summary>
      private void LoadAssemblies() {
         System.GC.Collect();
         Reflector.CodeModel.IAssemblyManager assemblyManager = (Reflector.CodeModel.IAssemblyManager)this.GetService(typeof(Reflector.CodeModel.IAssemblyManager));
         IConfiguration browserConfiguration = this.configurationManager["AssemblyBrowser"];
         // With SideBySideVersioning set to true, the comparer is cleared; otherwise
         // MyAssemblyComparer matches by name and culture only, treating two versions of one
         // assembly as the same.
         assemblyManager.Comparer = browserConfiguration.GetProperty("SideBySideVersioning", "false") == "true" ? (Reflector.CodeModel.IAssemblyComparer)null : assemblyManager.Comparer = (Reflector.CodeModel.IAssemblyComparer)new CommandTarget.MyAssemblyComparer();
         IConfiguration disassemblerConfiguration = this.configurationManager["Disassembler"];
         // Symbol loading is on when ShowSymbols is missing or true, and off for any other stored
         // value.
         assemblyManager.Symbols = disassemblerConfiguration.GetProperty("ShowSymbols", "true") == "true";
         string[] defaultDirectories = new string[4];
         defaultDirectories[0] = "%SystemRoot%\\Microsoft.net";
         defaultDirectories[1] = "%ProgramFiles%\\Reference Assemblies";
         defaultDirectories[2] = "%ProgramFiles%\\Microsoft.net";
         defaultDirectories[3] = "%ProgramFiles%\\Microsoft Silverlight";
         Reflector.CodeModel.IAssemblyCache assemblyCache = (Reflector.CodeModel.IAssemblyCache)this.GetService(typeof(Reflector.CodeModel.IAssemblyCache));
         // The four default directories are added first, with their environment variables left
         // unexpanded.
         assemblyCache.Directories.AddRange(defaultDirectories);
         IConfiguration cacheConfiguration = this.configurationManager["AssemblyCache"];
         // Stored directories are read under consecutive keys 0, 1, 2 and so on, until the first
         // missing key. They replace the defaults only if at least one is not a default. E.g.
         // stored entries 0 and 1 that are both defaults leave all four defaults in place, while
         // one extra path makes the stored list the whole set.
         if (cacheConfiguration.HasProperty("0")) {
            bool customized = false;
            System.Collections.ArrayList directories = new System.Collections.ArrayList();
            for (int i = 0; cacheConfiguration.HasProperty(i.ToString((System.IFormatProvider)System.Globalization.CultureInfo.InvariantCulture)); i++) {
               string directory = cacheConfiguration.GetProperty(i.ToString((System.IFormatProvider)System.Globalization.CultureInfo.InvariantCulture));
               directories.Add(directory);
               if (System.Array.IndexOf<string>(defaultDirectories, directory) == -1) {
                  customized = true;
               }
            }

            if (customized) {
               assemblyCache.Directories.Clear();
               assemblyCache.Directories.AddRange(directories);
            }
         }

         AssemblyCollection assemblyCollection = new AssemblyCollection();
         assemblyCollection.Load(this.configurationManager);
         // The title shows the active list's name; an empty name leaves the bare title.
         this.SetWindowTitle(assemblyCollection.GetActiveList().Name);
         // Locations are opened in stored order directly through the manager, without the
         // MyAssemblyManager version prompt.
         if (assemblyCollection.GetActiveList().GetLocations().Count > 0) {
            for (int i = 0; i < assemblyCollection.GetActiveList().GetLocations().Count; i++) {
               string location = assemblyCollection.GetActiveList().GetLocations()[i];
               assemblyManager.LoadFile(location);
            }
         }
         else {
            // An empty list offers the default collection to choose from, and Cancel leaves
            // nothing loaded. The dialog title calls a nameless list Default.
            AssemblyCollection defaultCollection = AssemblyCollection.CreateDefault();
            Reflector.Documentation.FrmAssemblyList dialog = new Reflector.Documentation.FrmAssemblyList();
            dialog.Text = string.Format(System.Globalization.CultureInfo.InvariantCulture, "Start '{0}' Assembly List", new object[] {
               assemblyCollection.GetActiveList().Name.Length == 0 ? "Default" : (object)assemblyCollection.GetActiveList().Name
            });
            dialog.SetDescription("Pick a set of assemblies to populate the empty assembly list:");
            dialog.LoadAssemblies(defaultCollection);
            if (dialog.ShowDialog(this.frm as System.Windows.Forms.IWin32Window) == System.Windows.Forms.DialogResult.OK) {
               defaultCollection = dialog.CollectAssemblies();
               if (defaultCollection.GetActiveList() != null) {
                  foreach (string location in defaultCollection.GetActiveList().GetLocations()) {
                     assemblyManager.LoadFile(location);
                  }
               }
            }
         }

         System.GC.Collect();
      }

      /// <summary>
      /// Overwrites the active list with the location of every loaded assembly, in manager order,
      /// then rewrites the AssemblyCache section as keys 0 to n-1. Clearing first matters: without
      /// it, leftover keys from a longer old list would follow the new ones without a gap and be
      /// read back by LoadAssemblies.
      /// </summary>
      private void SaveAssemblies() {
         Reflector.CodeModel.IAssemblyManager assemblyManager = (Reflector.CodeModel.IAssemblyManager)this.GetService(typeof(Reflector.CodeModel.IAssemblyManager));
         AssemblyCollection assemblyCollection = new AssemblyCollection();
         assemblyCollection.Load(this.configurationManager);
         assemblyCollection.GetActiveList().GetLocations().Clear();
         int i;
         for (i = 0; i < assemblyManager.Assemblies.Count; i++) {
            assemblyCollection.GetActiveList().GetLocations().Add(assemblyManager.Assemblies[i].Location);
         }

         assemblyCollection.Save(this.configurationManager);
         Reflector.CodeModel.IAssemblyCache assemblyCache = (Reflector.CodeModel.IAssemblyCache)this.GetService(typeof(Reflector.CodeModel.IAssemblyCache));
         IConfiguration cacheConfiguration = this.configurationManager["AssemblyCache"];
         cacheConfiguration.Clear();
         for (int j = 0; j < assemblyCache.Directories.Count; j++) {
            cacheConfiguration.SetProperty(j.ToString((System.IFormatProvider)System.Globalization.CultureInfo.InvariantCulture), assemblyCache.Directories[j]);
         }
      }

      /// <summary>
      /// Unloads from the last assembly down, so removing one does not shift those still to go. It
      /// then empties the cache directories so the next LoadAssemblies starts from the defaults.
      /// </summary>
      private void UnloadAssemblies() {
         Reflector.CodeModel.IAssemblyManager assemblyManager = (Reflector.CodeModel.IAssemblyManager)this.GetService(typeof(Reflector.CodeModel.IAssemblyManager));
         int i;
         for (i = assemblyManager.Assemblies.Count - 1; i >= 0; i--) {
            assemblyManager.Unload(assemblyManager.Assemblies[i]);
         }

         Reflector.CodeModel.IAssemblyCache assemblyCache = (Reflector.CodeModel.IAssemblyCache)this.GetService(typeof(Reflector.CodeModel.IAssemblyCache));
         assemblyCache.Directories.Clear();
      }

      /// <summary>
      /// Reads plugin paths stored under keys 0, 1, 2 and so on, until the first gap, and loads
      /// them together; with no key 0, nothing is loaded.
      /// </summary>
      private void LoadAddIns() {
         IPluginManager pluginManager = (IPluginManager)this.GetService(typeof(IPluginManager));
         IConfiguration configuration = this.configurationManager["AddInManager"];
         if (configuration.HasProperty("0")) {
            System.Collections.ArrayList locations = new System.Collections.ArrayList();
            int i;
            for (i = 0; configuration.HasProperty(i.ToString((System.IFormatProvider)System.Globalization.CultureInfo.InvariantCulture)); i++) {
               string location = configuration.GetProperty(i.ToString((System.IFormatProvider)System.Globalization.CultureInfo.InvariantCulture));
               locations.Add(location);
            }

            string[] fileNames = new string[locations.Count];
            locations.CopyTo(fileNames, 0);
            pluginManager.Load(fileNames);
         }
      }

      /// <summary>
      /// Clearing first drops keys left from a longer earlier list, keeping the keys consecutive
      /// for LoadAddIns.
      /// </summary>
      private void SaveAddIns() {
         IConfiguration configuration = this.configurationManager["AddInManager"];
         configuration.Clear();
         IPluginManager pluginManager = (IPluginManager)this.GetService(typeof(IPluginManager));
         for (int i = 0; i < pluginManager.GetPlugins().Count; i++) {
            configuration.SetProperty(i.ToString((System.IFormatProvider)System.Globalization.CultureInfo.InvariantCulture), pluginManager.GetPlugins()[i].Location);
         }
      }

      /// <summary>
      /// Unloads from the end, so each removal leaves the earlier indexes valid.
      /// </summary>
      private void UnloadAddIns() {
         IPluginManager pluginManager = (IPluginManager)this.GetService(typeof(IPluginManager));
         for (int i = pluginManager.GetPlugins().Count - 1; i >= 0; i--) {
            pluginManager.Unload(pluginManager.GetPlugins()[i]);
         }
      }

      /// <summary>
      /// Selects the registered language whose Name equals the stored ActiveLanguage. With no
      /// stored value or no match, the current language stays.
      /// </summary>
      private void LoadLanguage() {
         IConfiguration configuration = this.configurationManager["LanguageManager"];
         ILanguageManager languageManager = (ILanguageManager)this.GetService(typeof(ILanguageManager));
         string activeLanguage = configuration.GetProperty("ActiveLanguage");
         if (activeLanguage != null) {
            for (int i = 0; i < languageManager.Languages.Count; i++) {
               Reflector.CodeModel.ILanguage language = languageManager.Languages[i];
               if (activeLanguage == language.Name) {
                  languageManager.ActiveLanguage = language;
               }
            }
         }
      }

      /// <summary>
      /// Clearing the section leaves ActiveLanguage as its only entry.
      /// </summary>
      private void SaveLanguage() {
         IConfiguration configuration = this.configurationManager["LanguageManager"];
         configuration.Clear();
         ILanguageManager languageManager = (ILanguageManager)this.GetService(typeof(ILanguageManager));
         configuration.SetProperty("ActiveLanguage", languageManager.ActiveLanguage.Name);
      }

      /// <summary>
      /// Lets the user pick several files and loads each one through MyAssemblyManager. A dialog
      /// failure is reported and leaves the result at None, so nothing is loaded.
      /// </summary>
      private void OpenFile() {
         Reflector.NS013.XTrace.WriteLog(282U);
         Reflector.CodeModel.IAssemblyManager2 assemblyManager = (Reflector.CodeModel.IAssemblyManager2)this.GetService(typeof(Reflector.CodeModel.IAssemblyManager));
         assemblyManager = new CommandTarget.MyAssemblyManager(assemblyManager, this);
         System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog();
         dialog.Title = "Open Assembly";
         dialog.Filter = Reflector.Common.StringTable.GetString("AssemblyFilter");
         dialog.Multiselect = true;
         System.Windows.Forms.DialogResult result = System.Windows.Forms.DialogResult.None;
         try {
            result = dialog.ShowDialog(this.frm as System.Windows.Forms.IWin32Window);
         }
         catch (System.InvalidOperationException exception) {
            System.Windows.Forms.MessageBox.Show((System.Windows.Forms.IWin32Window)null, exception.Message, Reflector.Common.StringTable.GetString("ApplicationName"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
         }
         catch (System.SystemException exception) {
            System.Windows.Forms.MessageBox.Show((System.Windows.Forms.IWin32Window)null, exception.Message, Reflector.Common.StringTable.GetString("ApplicationName"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
         }

         if (result == System.Windows.Forms.DialogResult.OK) {
            foreach (string fileName in dialog.FileNames) {
               assemblyManager.LoadFile(fileName);
            }
         }
      }

      /// <summary>
      /// Loads every location chosen in the cache dialog, each through a fresh MyAssemblyManager
      /// wrapper.
      /// </summary>
      private void OpenCache() {
         Reflector.NS013.XTrace.WriteLog(283U);
         Reflector.CodeModel.IAssemblyCache assemblyCache = (Reflector.CodeModel.IAssemblyCache)this.GetService(typeof(Reflector.CodeModel.IAssemblyCache));
         Reflector.Documentation.FrmGlobalAssemblyCache dialog = new Reflector.Documentation.FrmGlobalAssemblyCache(assemblyCache);
         if (dialog.ShowDialog(this.frm as System.Windows.Forms.IWin32Window) == System.Windows.Forms.DialogResult.OK) {
            foreach (string location in dialog.GetSelectedLocations()) {
               Reflector.CodeModel.IAssemblyManager2 assemblyManager = (Reflector.CodeModel.IAssemblyManager2)this.GetService(typeof(Reflector.CodeModel.IAssemblyManager));
               assemblyManager = new CommandTarget.MyAssemblyManager(assemblyManager, this);
               assemblyManager.LoadFile(location);
            }
         }
      }

      /// <summary>
      /// Saves current locations first so the dialog shows them. On Select, every assembly is
      /// unloaded, the edited collection is saved and the new active list is loaded. Cancel leaves
      /// the loaded assemblies as they were.
      /// </summary>
      private void OpenList() {
         Reflector.NS013.XTrace.WriteLog(284U);
         this.SaveAssemblies();
         AssemblyCollection assemblyCollection = new AssemblyCollection();
         assemblyCollection.Load(this.configurationManager);
         Reflector.Documentation.FrmAssemblyList dialog = new Reflector.Documentation.FrmAssemblyList();
         dialog.Text = "Assembly List Management";
         dialog.SetDescription("Select or manage an assembly list:");
         dialog.SetEditable(true);
         dialog.LoadAssemblies(assemblyCollection);
         dialog.SetAcceptText("&Select");
         dialog.SetCancelText("Cancel");
         if (dialog.ShowDialog(this.frm as System.Windows.Forms.IWin32Window) == System.Windows.Forms.DialogResult.OK) {
            this.UnloadAssemblies();
            dialog.CollectAssemblies().Save(this.configurationManager);
            this.LoadAssemblies();
         }
      }

      /// <summary>
      /// Unloads the assemblies picked in the dialog; AssemblyUnloaded then hides the other tool
      /// windows and rebuilds the tree.
      /// </summary>
      private void CloseFile() {
         Reflector.NS013.XTrace.WriteLog(285U);
         Reflector.CodeModel.IAssemblyManager assemblyManager = (Reflector.CodeModel.IAssemblyManager)this.GetService(typeof(Reflector.CodeModel.IAssemblyManager));
         Reflector.Documentation.FrmUnloadAssembly dialog = new Reflector.Documentation.FrmUnloadAssembly(assemblyManager);
         if (dialog.ShowDialog(this.frm as System.Windows.Forms.IWin32Window) == System.Windows.Forms.DialogResult.OK) {
            foreach (Reflector.CodeModel.IAssembly assembly in dialog.GetSelectedAssemblies()) {
               assemblyManager.Unload(assembly);
            }
         }
      }

      /// <summary>
      /// Closing the window raises Closed, which saves all state. With no window, as after
      /// /register, nothing happens.
      /// </summary>
      internal void ExitApplication() {
         Reflector.NS013.XTrace.WriteLog(286U);
         if (this.frm != null) {
            this.frm.Close();
         }
      }

      /// <summary>
      /// Shows and activates the search tool window, which exists only in a full instance.
      /// </summary>
      private void ShowSearch() {
         Reflector.NS013.XTrace.WriteLog(234U);
         this.frm.Windows["SearchWindow"].Visible = true;
         ((Reflector.Documentation.SearchPanel)this.frm.Windows["SearchWindow"].Content).Activate();
      }

      private void ShowBookmarks() {
         Reflector.NS013.XTrace.WriteLog(235U);
         this.frm.Windows["BookmarkWindow"].Visible = true;
      }

      /// <summary>
      /// Reloads every assembly while keeping the disassembler's tabs. Refresh is disabled and
      /// messages are queued. Tabs are saved in navigating mode and the other tool windows hidden.
      /// Locations are saved, and everything is unloaded and loaded again. Queued messages are then
      /// replayed and the tabs restored.
      /// </summary>
      private void RefreshAll() {
         Reflector.NS013.XTrace.WriteLog(287U);
         this.refreshEnabled = false;
         this.BeginQueueingMessages();
         Reflector.Documentation.DisassemblerPanel disassemblerPanel = null;
         IWindow disassemblerWindow = this.frm.Windows["DisassemblerWindow"];
         if (disassemblerWindow != null) {
            disassemblerPanel = disassemblerWindow.Content as Reflector.Documentation.DisassemblerPanel;
         }

         if (disassemblerPanel != null) {
            disassemblerPanel.SetNavigating(true);
            disassemblerPanel.SaveTabs();
         }

         foreach (IWindow window in this.frm.Windows) {
            if (this.frm.Windows["DisassemblerWindow"] != window) {
               window.Visible = false;
            }
         }

         this.SaveAssemblies();
         this.UnloadAssemblies();
         this.LoadAssemblies();
         // Replay comes after the reload, so selections and loads from other instances apply to
         // the new assemblies rather than to ones about to be unloaded.
         this.ProcessQueuedMessages();
         if (disassemblerPanel != null) {
            // Navigating mode stays on from saving until the tabs are restored, and is switched
            // off only afterwards.
            disassemblerPanel.RestoreTabs();
            disassemblerPanel.SetNavigating(false);
         }

         this.refreshEnabled = true;
      }

      /// <summary>
      /// On OK, the active item is remembered as a code identifier. Assemblies are saved and
      /// unloaded and every window hidden before the pages commit, so the new settings take effect
      /// when LoadAssemblies runs; the item is then resolved again. Cancel rolls the pages back,
      /// and other results do neither.
      /// </summary>
      private void ShowOptions() {
         Reflector.NS013.XTrace.WriteLog(288U);
         IPropertyPageManager propertyPageManager = (IPropertyPageManager)this.GetService(typeof(IPropertyPageManager));
         Reflector.CodeModel.IAssemblyManager assemblyManager = (Reflector.CodeModel.IAssemblyManager)this.GetService(typeof(Reflector.CodeModel.IAssemblyManager));
         IAssemblyBrowser browser = (IAssemblyBrowser)this.GetService(typeof(IAssemblyBrowser));

         Reflector.Documentation.FrmOptions dialog = new Reflector.Documentation.FrmOptions(propertyPageManager.OptionsPages);
         System.Windows.Forms.DialogResult result = dialog.ShowDialog(this.frm as System.Windows.Forms.IWin32Window);
         this.refreshEnabled = false;
         CodeIdentifier activeIdentifier;
         switch (result) {
            case System.Windows.Forms.DialogResult.OK: {
               this.refreshEnabled = false;
               activeIdentifier = null;
               if (browser.ActiveItem != null) {
                  activeIdentifier = new CodeIdentifier(browser.ActiveItem);
               }

               this.SaveAssemblies();
               this.UnloadAssemblies();
               foreach (IWindow window in this.frm.Windows) {
                  window.Visible = false;
               }

               dialog.Commit();
               this.LoadAssemblies();
               if (activeIdentifier != null) {
                  // Resolved without the cache; if the item cannot be found in the reloaded
                  // assemblies, the browser's active item becomes null.
                  browser.ActiveItem = activeIdentifier.Resolve(assemblyManager, (Reflector.CodeModel.IAssemblyCache)null);
               }

               break;
            }

            case System.Windows.Forms.DialogResult.Cancel: {
               dialog.Cancel();
               break;
            }
         }

         this.refreshEnabled = true;
      }

      /// <summary>
      /// Hides the banner as soon as at least one add-in installation exists.
      /// </summary>
      private void UpdateProBanner() {
         Reflector.Encoding.IAddinInstaller addinInstaller = (Reflector.Encoding.IAddinInstaller)this.GetService(typeof(Reflector.Encoding.IAddinInstaller));
         if (addinInstaller.GetInstalledCount() > 0) {
            this.proBanner.Close();
         }
      }

      /// <summary>
      /// Shows the integration dialog. On OK, a rise in the installed count shows a success notice;
      /// otherwise, when reportNotInstalled is set and the count is zero, a not-installed notice
      /// appears. Returns whether the dialog ended with OK.
      /// </summary>
      private bool ShowIntegration(bool reportNotInstalled) {
         Reflector.NS013.XTrace.WriteLog(236U);
         Reflector.Encoding.IAddinInstaller addinInstaller = (Reflector.Encoding.IAddinInstaller)this.GetService(typeof(Reflector.Encoding.IAddinInstaller));
         int installedBefore = addinInstaller.GetInstalledCount();
         System.Windows.Forms.DialogResult result = new Reflector.Documentation.FrmVSIntegration(addinInstaller).ShowDialog(this.frm as System.Windows.Forms.IWin32Window);
         if (result == System.Windows.Forms.DialogResult.OK) {
            if (addinInstaller.GetInstalledCount() > installedBefore) {
               new Reflector.Documentation.FrmAddinInstalled().ShowDialog();
            }
            else if (reportNotInstalled && addinInstaller.GetInstalledCount() == 0) {
               new Reflector.Documentation.FrmAddinNotInstalled().ShowDialog();
            }
         }

         return result == System.Windows.Forms.DialogResult.OK;
      }

      /// <summary>
      /// Only Global mode shows the add-in dialog; elsewhere the command does nothing although
      /// QueryStatus enables it.
      /// </summary>
      private void ShowAddIns() {
         Reflector.NS013.XTrace.WriteLog(289U);
         if (this.distributionMode == Reflector.NS040.DistributionMode.Global) {
            FrmAddIn dialog = new FrmAddIn();
            dialog.SetPluginManager((IPluginManager)this.GetService(typeof(IPluginManager)));
            dialog.ShowDialog(this.frm as System.Windows.Forms.IWin32Window);
         }
      }

      /// <summary>
      /// Any failure opening help is shown as a warning over the main window.
      /// </summary>
      private void ShowHelpTopics() {
         Reflector.NS013.XTrace.WriteLog(290U);
         try {
            Reflector.NS040.HelpLauncher.ShowHelpTopic(10501L);
         }
         catch (System.Exception exception) {
            System.Windows.Forms.MessageBox.Show(this.frm as System.Windows.Forms.IWin32Window, exception.Message, Reflector.Common.StringTable.GetString("ApplicationName"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
         }
      }

      private void ShowSupportForum() {
         Reflector.NS013.XTrace.WriteLog(291U);
         Reflector.NS040.WebLinks.OpenForum();
      }

      private void ShowAbout() {
         Reflector.NS013.XTrace.WriteLog(293U);
         new Reflector.Documentation.FrmAbout().ShowDialog(this.frm as System.Windows.Forms.IWin32Window);
      }

      /// <summary>
      /// Sets the Form title to the WindowTitle string, followed by " - [name]" when a list name is
      /// given; e.g. a list named Framework appends " - [Framework]". Window managers that are not
      /// a Form are left alone.
      /// </summary>
      private void SetWindowTitle(string listName) {
         if (this.frm is System.Windows.Forms.Form) {
            System.Windows.Forms.Form form = this.frm as System.Windows.Forms.Form;
            string title = Reflector.Common.StringTable.GetString("WindowTitle");
            if (listName.Length > 0) {
               title = title + " - [" + listName + "]";
            }

            form.Text = title;
         }
      }

      /// <summary>
      /// Returns false when no instance is available. Otherwise it forwards, in order, every
      /// /select identifier, every .reflector list, every .dll, .exe or .netmodule argument and
      /// every .xap file, and returns true. A receiver still loading queues them until its own
      /// startup ends.
      /// </summary>
      private bool SendToRunningInstance() {
         CommandSender sender = new CommandSender();
         if (sender.Available()) {
            if (this.GetArguments("select") != null) {
               foreach (string identifier in this.GetArguments("select")) {
                  sender.Select(identifier);
               }
            }

            {
               string[] listFiles;
               string[] listExtensions = new string[1];
               listExtensions[0] = ".reflector";
               listFiles = this.GetFileArguments(listExtensions);
               if (listFiles != null) {
                  foreach (string listFile in listFiles) {
                     sender.LoadAssemblyList(listFile);
                  }
               }

               {
                  string[] assemblyExtensions = new string[3];
                  assemblyExtensions[0] = ".dll";
                  assemblyExtensions[1] = ".exe";
                  assemblyExtensions[2] = ".netmodule";
                  string[] assemblyFiles = this.GetFileArguments(assemblyExtensions);
                  if (assemblyFiles != null) {
                     foreach (string assemblyFile in assemblyFiles) {
                        sender.LoadAssembly(assemblyFile);
                     }
                  }

                  {
                     string[] xapExtensions = new string[1];
                     xapExtensions[0] = ".xap";
                     string[] xapFiles = this.GetFileArguments(xapExtensions);
                     if (xapFiles != null) {
                        foreach (string xapFile in xapFiles) {
                           sender.LoadXap(xapFile);
                        }
                     }

                     return true;
                  }
               }
            }
         }

         return false;
      }

      private void ShowDisassembler() {
         this.frm.Windows["DisassemblerWindow"].Visible = true;
      }

      /// <summary>
      /// Application.CloseFile is enabled only when at least one assembly is loaded, and
      /// Application.Refresh follows refreshEnabled. The other Application commands are always
      /// enabled, and anything else, including null, reports false.
      /// </summary>
      public bool QueryStatus(string command) {
         if (command != null) {
            switch (command) {
               case "Application.OpenFile":
               case "Application.OpenCache":
               case "Application.OpenList":
               case "Application.Exit":
               case "Application.Bookmark":
               case "Application.Search":
               case "Application.AddIns":
               case "Application.Options":
               case "Application.InstallVSAddin":
               case "Application.HelpTopics":
               case "Application.DotNetReflectorSupportForum":
               case "Application.About": return true;
               case "Application.CloseFile": {
                  Reflector.CodeModel.IAssemblyManager assemblyManager = (Reflector.CodeModel.IAssemblyManager)this.GetService(typeof(Reflector.CodeModel.IAssemblyManager));
                  return !(assemblyManager.Assemblies.Count == 0);
               }

               case "Application.Refresh": return this.refreshEnabled;
            }
         }

         return false;
      }

      /// <summary>
      /// Initializes the add-in installer, then runs the message loop on the main window until it
      /// closes. After a path that built no window, this returns immediately.
      /// </summary>
      public void Run() {
         Reflector.NS013.XTrace.WriteLog(244U);
         Reflector.Encoding.IAddinInstaller addinInstaller = this.GetService(typeof(Reflector.Encoding.IAddinInstaller)) as Reflector.Encoding.IAddinInstaller;
         if (addinInstaller != null) {
            addinInstaller.Initialize();
         }

         if (this.frm != null) {
            System.Windows.Forms.Application.Run((System.Windows.Forms.Form)this.frm);
         }
      }

      /// <summary>
      /// Saves tabs on close unless the Disassembler section sets SaveTabsWhenICloseReflector to a
      /// value other than true.
      /// </summary>
      private void SaveTabs() {
         if (this.configurationManager["Disassembler"].GetProperty("SaveTabsWhenICloseReflector", "true") == "true") {
            Reflector.Documentation.DisassemblerPanel disassemblerPanel = this.GetDisassemblerPanel();
            if (disassemblerPanel != null) {
               disassemblerPanel.SaveTabs();
            }
         }
      }

      /// <summary>
      /// Wraps an assembly manager and forwards every member and event to it, changing only
      /// LoadFile. There, a file that differs from the assembly the inner manager returns leads to
      /// a question about swapping them.
      /// </summary>
      private class MyAssemblyManager : Reflector.CodeModel.IAssemblyManager2, Reflector.CodeModel.IAssemblyManager {
         private Reflector.CodeModel.IAssemblyManager2 inner;
         private CommandTarget owner;
         /// <summary>
         /// Subscriptions go straight to the inner manager, so handlers added through any wrapper
         /// stay attached after that wrapper is discarded.
         /// </summary>
         public event System.EventHandler AssemblyLoaded {
            add {
               this.inner.AssemblyLoaded += value;
            }

            remove {
               this.inner.AssemblyLoaded -= value;
            }
         }

         public event System.EventHandler AssemblyUnloaded {
            add {
               this.inner.AssemblyUnloaded += value;
            }

            remove {
               this.inner.AssemblyUnloaded -= value;
            }
         }

         public event System.EventHandler<Reflector.CodeModel.AssemblyEventArgs> AssemblyUnloading {
            add {
               this.inner.AssemblyUnloading += value;
            }

            remove {
               this.inner.AssemblyUnloading -= value;
            }
         }

         public MyAssemblyManager(Reflector.CodeModel.IAssemblyManager2 inner, CommandTarget owner) {
            this.inner = inner;
            this.owner = owner;
         }

         public Reflector.CodeModel.IAssembly Load(Reflector.CodeModel.IAssemblyReference assemblyReference, string localPath) {
            return this.inner.Load(assemblyReference, localPath);
         }

         /// <summary>
         /// The inner manager may return an already loaded assembly that its comparer treats as the
         /// same. A second assembly is built from the file itself and compared by reference, then
         /// module by module on Version. E.g. equal references with module versions 1.0 and 2.0
         /// count as different. Yes unloads the loaded one and retries; No or Cancel returns the
         /// loaded one.
         /// </summary>
         public Reflector.CodeModel.IAssembly LoadFile(string location) {
            Reflector.CodeModel.IAssembly loaded = this.inner.LoadFile(location);
            if (loaded != null) {
               Reflector.CodeModel.IAssembly requested = new Reflector.Metadata.Assembly2(this.inner, location);
               bool different = false;
               int i;
               if (!Reflector.Metadata.ReferenceComparer.AreAssemblyReferencesEqual(loaded, requested)) {
                  different = true;
               }
               else {
                  for (i = 0; i < requested.Modules.Count; i++) {
                     if (!requested.Modules[i].Version.Equals(loaded.Modules[i].Version)) {
                        different = true;
                        break;
                     }
                  }
               }

               if (different) {
                  string question = string.Format(System.Globalization.CultureInfo.InvariantCulture, "Do you want to unload '{0}' to load '{1}'?", new object[] {
                     loaded.Location,
                     location
                  });
                  if (System.Windows.Forms.MessageBox.Show((System.Windows.Forms.IWin32Window)(this.owner.frm as System.Windows.Forms.Form), question, Reflector.Common.StringTable.GetString("ApplicationName"), System.Windows.Forms.MessageBoxButtons.YesNoCancel, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes) {
                     this.Unload(loaded);
                     // The retry goes through this wrapper again, so a second mismatch asks again.
                     return this.LoadFile(location);
                  }
               }
            }

            return loaded;
         }

         public void SaveFile(Reflector.CodeModel.IAssembly assembly, string location) {
            this.inner.SaveFile(assembly, location);
         }

         public void Unload(Reflector.CodeModel.IAssembly assembly) {
            this.inner.Unload(assembly);
         }

         public Reflector.CodeModel.IAssemblyCollection Assemblies {
            get { return this.inner.Assemblies; }
         }

         public Reflector.CodeModel.IAssemblyComparer Comparer {
            get { return this.inner.Comparer; }
            set { this.inner.Comparer = value; }
         }

         public Reflector.CodeModel.IAssemblyResolver Resolver {
            get { return this.inner.Resolver; }
            set { this.inner.Resolver = value; }
         }

         public bool Symbols {
            get { return this.inner.Symbols; }
            set { this.inner.Symbols = value; }
         }
      }

      /// <summary>
      /// Finds a referenced assembly for the manager, first through the cache and then by asking
      /// the user for a file. Loads go through the manager passed in, and the lookup runs on the
      /// thread that owns synchronizeInvoke.
      /// </summary>
      private class MyAssemblyResolver : Reflector.CodeModel.IAssemblyResolver {
         private System.ComponentModel.ISynchronizeInvoke synchronizeInvoke;
         private IWindowManager windowManager;
         private Reflector.CodeModel.IAssemblyCache assemblyCache;
         private Reflector.CodeModel.IAssemblyManager assemblyManager;
         private IConfiguration configuration;
         public MyAssemblyResolver(IWindowManager windowManager, System.ComponentModel.ISynchronizeInvoke synchronizeInvoke, Reflector.CodeModel.IAssemblyManager assemblyManager, Reflector.CodeModel.IAssemblyCache assemblyCache, IConfiguration configuration) {
            this.windowManager = windowManager;
            this.synchronizeInvoke = synchronizeInvoke;
            this.assemblyCache = assemblyCache;
            this.assemblyManager = assemblyManager;
            this.configuration = configuration;
         }

         /// <summary>
         /// Uses the cached location only if it is non-empty and, with environment variables
         /// expanded, exists on disk. Otherwise, or if loading returns null, it shows a file
         /// selector prefilled with the reference name and that location. Returns null when the
         /// user cancels or the chosen file does not load.
         /// </summary>
         private Reflector.CodeModel.IAssembly ResolveInternal(Reflector.CodeModel.IAssemblyReference assemblyReference, string localPath) {
            string location = this.assemblyCache.QueryLocation(assemblyReference, localPath);
            Reflector.CodeModel.IAssembly assembly;
            if (location != null && location.Length > 0 && System.IO.File.Exists(System.Environment.ExpandEnvironmentVariables(location))) {
               assembly = this.assemblyManager.LoadFile(location);
               if (assembly != null) {
                  return assembly;
               }
            }

            Reflector.Documentation.FrmAssemblyFileSelector selector = new Reflector.Documentation.FrmAssemblyFileSelector();
            selector.SetAssemblyName(assemblyReference.ToString());
            selector.SetLocation(this.assemblyCache.QueryLocation(assemblyReference, localPath));
            if (selector.ShowDialog(this.windowManager as System.Windows.Forms.IWin32Window) == System.Windows.Forms.DialogResult.OK) {
               Reflector.CodeModel.IAssembly selected = this.assemblyManager.LoadFile(selector.GetLocation());
               if (selected != null) {
                  return selected;
               }
            }

            return null;
         }

         /// <summary>
         /// With a synchronizing object, the lookup is invoked on its thread and the caller waits
         /// for the result, so a resolve from a worker thread still shows its dialogs on the UI
         /// thread. Without one, the lookup runs on the calling thread.
         /// </summary>
         public Reflector.CodeModel.IAssembly Resolve(Reflector.CodeModel.IAssemblyReference assemblyReference, string localPath) {
            if (this.synchronizeInvoke != null) {
               System.ComponentModel.ISynchronizeInvoke invoker = this.synchronizeInvoke;
               CommandTarget.MyAssemblyResolver.ResolveCallback callback = new CommandTarget.MyAssemblyResolver.ResolveCallback(this.ResolveInternal);
               object[] arguments = new object[2];
               arguments[0] = assemblyReference;
               arguments[1] = localPath;
               return (Reflector.CodeModel.IAssembly)invoker.Invoke((System.Delegate)callback, arguments);
            }

            return this.ResolveInternal(assemblyReference, localPath);
         }

         /// <summary>
         /// Matches ResolveInternal's signature, so it can be passed through
         /// ISynchronizeInvoke.Invoke with a two-element argument array.
         /// </summary>
         private delegate Reflector.CodeModel.IAssembly ResolveCallback(Reflector.CodeModel.IAssemblyReference assemblyReference, string localPath);
      }

      /// <summary>
      /// Used unless side-by-side versioning is on. References are equal when the first name is
      /// non-null and both names and cultures match, regardless of version; a null name on the
      /// first reference never matches.
      /// </summary>
      private class MyAssemblyComparer : Reflector.CodeModel.IAssemblyComparer {
         public bool Equals(Reflector.CodeModel.IAssemblyReference x, Reflector.CodeModel.IAssemblyReference y) {
            return x.Name != null && x.Name == y.Name && x.Culture == y.Culture;
         }
      }
   }
}
