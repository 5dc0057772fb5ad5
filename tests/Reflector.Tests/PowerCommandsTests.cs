/*
 * Runs PowerCommands features against assemblies compiled once into a shared temporary folder.
 * Services fills a service table with small fakes (Browser, WindowManager with its Windows
 * dictionary, StatusBar) plus a real AssemblyManager2, an active C# language and a
 * TranslatorManager, so commands run without the shell. Tests drive commands the way a user does:
 * setting Browser.ActiveItem raises ActiveItemChanged, private event handlers are called through
 * reflection by Invoke, and Answer arms a timer that fills in the next modal dialog while the code
 * under test waits on it. QueryCommandRegistry is static, so tests that count or empty it clear it
 * first.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.CSharp;
using Reflector.CodeModel;
using Reflector.Common;
using Reflector.Execution;
using Reflector.Metadata;
using Reflector.NS048;
using Reflector.NS057;
using Reflector.NS058;
using Reflector.Output;
using Reflector.PowerCommands.Configuration.Query;
using Reflector.PowerCommands.OptionPages;
using Xunit;

namespace Reflector.Tests
{
    /// <summary>
    /// The PowerCommands on assemblies built by the test: bit-flag converter, Referenced By, a
    /// saved query run to a file, Open With. Dialogs are answered the way a user would.
    /// </summary>
    public class PowerCommandsTests
    {
        /// <summary>
        /// Access has a zero member and a combined member ReadWrite = Read | Write, Signed puts
        /// High on the sign bit so mask handling meets a negative underlying value, and Shapes is a
        /// plain class used wherever a non-enum item is needed.
        /// </summary>
        private const string SampleSource = @"
namespace Sample {
    [System.Flags] public enum Access { None = 0, Read = 1, Write = 2, Execute = 4, ReadWrite = 3 }
    [System.Flags] public enum Signed { Low = 1, High = int.MinValue }
    public class Shapes { public int Area(int w, int h) { return w * h; } }
}";

        /// <summary>
        /// Shared by all tests in the class: Sample.dll, User.dll, which references Sample through
        /// a Shapes field, Other.dll, which references neither, and the copier script. Later tests
        /// also write their own files into this folder.
        /// </summary>
        private static readonly Lazy<string> Folder = new Lazy<string>(() =>
        {
            string folder = Path.Combine(Path.GetTempPath(), "PowerCommandsTests" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Compile(SampleSource, Path.Combine(folder, "Sample.dll"));
            Compile("public class User { public Sample.Shapes Shapes; }", Path.Combine(folder, "User.dll"), Path.Combine(folder, "Sample.dll"));
            Compile("public class Other { }", Path.Combine(folder, "Other.dll"));
            // The application Open With starts: it copies the file it is given to seen.cs. The
            // command passes a Windows path; the script reads it with '/' as MONO_IOMAP does.
            string script = Path.Combine(folder, "copier.sh");
            // The regular C# string leaves tr '\\' / in the script, which tr reads as a single
            // backslash turned into '/'.
            File.WriteAllText(script, "#!/bin/sh\ncp \"$(echo \"$1\" | tr '\\\\' /)\" \"" + Path.Combine(folder, "seen.cs") + "\"\n");
            // chmod makes the script executable so Open With can start it directly, and
            // WaitForExit makes sure that is done before Folder returns.
            Process.Start("chmod", "+x " + script).WaitForExit();
            return folder;
        });

        private static void Compile(string source, string output, string reference = null)
        {
            // Unlike the metadata tests' helper there are no compiler options or resources; errors
            // fail the test with the compiler's messages.
            CompilerParameters parameters = new CompilerParameters { OutputAssembly = output };
            if (reference != null) parameters.ReferencedAssemblies.Add(reference);
            CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters, source);
            Assert.False(results.Errors.HasErrors, string.Join("\n", results.Errors.Cast<CompilerError>()));
        }

        /// <summary>
        /// Stores the active item and raises ActiveItemChanged on every set, even when the value is
        /// unchanged; commands in these tests react to a new selection through that event.
        /// </summary>
        private sealed class Browser : IAssemblyBrowser
        {
            private object activeItem;
            public event EventHandler ActiveItemChanged;
            public object ActiveItem
            {
                get { return this.activeItem; }
                set { this.activeItem = value; this.ActiveItemChanged?.Invoke(this, EventArgs.Empty); }
            }
        }

        /// <summary>
        /// Visible only stores the flag, so a test reads it to see whether a command showed the
        /// window.
        /// </summary>
        private sealed class Window : IWindow
        {
            public Control Content { get; set; }
            public string Caption { get; set; }
            public bool Visible { get; set; }
            public void Focus() { }
        }

        /// <summary>
        /// Keyed by window identifier. Add replaces any entry with the same identifier, and the
        /// interface indexer returns null for an unknown identifier, while the dictionary's own
        /// indexer throws.
        /// </summary>
        private sealed class Windows : Dictionary<string, Window>, IWindowCollection
        {
            public IWindow Add(string identifier, Control content, string caption) => this[identifier] = new Window { Content = content, Caption = caption };
            IWindow IWindowCollection.this[string identifier] => this.TryGetValue(identifier, out Window window) ? window : null;
            void IWindowCollection.Remove(string identifier) => this.Remove(identifier);
            void ICollection.CopyTo(Array array, int index) => ((ICollection)this.Values).CopyTo(array, index);
            bool ICollection.IsSynchronized => false;
            object ICollection.SyncRoot => this;
        }

        private sealed class StatusBar : IStatusBar
        {
            public IControlCollection Controls => null;
            public string Text { get; set; }
        }

        /// <summary>
        /// The events accept handlers and drop them and the action methods do nothing, so only
        /// Windows and the stored properties carry state.
        /// </summary>
        private sealed class WindowManager : IWindowManager
        {
            public event EventHandler Closed { add { } remove { } }
            public event EventHandler Load { add { } remove { } }
            public void Activate() { }
            public void Close() { }
            public void ShowMessage(string message) { }
            public Control CommandBarManager { get; set; }
            public Control Content { get; set; }
            public IStatusBar StatusBar { get; } = new StatusBar();
            public bool Visible { get; set; }
            public Windows Windows { get; } = new Windows();
            IWindowCollection IWindowManager.Windows => this.Windows;
        }

        /// <summary>
        /// The services the PowerCommands ask for, with the test assemblies loaded.
        /// </summary>
        private sealed class Services : IServiceProvider
        {
            public readonly Dictionary<Type, object> Items = new Dictionary<Type, object>();
            public readonly AssemblyManager2 Manager = new AssemblyManager2();
            public readonly Browser Browser = new Browser();
            public readonly WindowManager WindowManager = new WindowManager();

            /// <summary>
            /// A store can be passed in so a test controls the PowerCommands settings; otherwise an
            /// empty one is used, and the same store feeds the TranslatorManager.
            /// </summary>
            public Services(ConfigurationStore configuration = null)
            {
                configuration = configuration ?? new ConfigurationStore();
                LanguageManager languages = new LanguageManager();
                languages.RegisterLanguage(new CSharp());
                // CSharp is registered and then the language at index 0 is made active, so code
                // the commands render comes out in that language.
                languages.ActiveLanguage = languages.Languages[0];
                this.Items[typeof(IConfigurationManager)] = configuration;
                this.Items[typeof(IAssemblyManager)] = this.Manager;
                this.Items[typeof(IAssemblyBrowser)] = this.Browser;
                this.Items[typeof(IWindowManager)] = this.WindowManager;
                this.Items[typeof(ILanguageManager)] = languages;
                this.Items[typeof(ITranslatorManager)] = new TranslatorManager(configuration);
            }

            /// <summary>
            /// Loads name.dll from the shared folder into this instance's manager; the file must
            /// already have been built there.
            /// </summary>
            public IAssembly Load(string name) => this.Manager.LoadFile(Path.Combine(Folder.Value, name + ".dll"));

            public object GetService(Type serviceType) => this.Items.TryGetValue(serviceType, out object service) ? service : null;
        }

        /// <summary>
        /// Matches on the simple name within the first module; Single fails on a missing or
        /// duplicate name.
        /// </summary>
        private static ITypeDeclaration FindType(IAssembly assembly, string name) =>
            assembly.Modules[0].Types.Cast<ITypeDeclaration>().Single(t => t.Name == name);

        /// <summary>
        /// Calls a private instance event handler by name with a null sender and empty event args,
        /// as if the control had raised the event; a wrong name makes GetMethod return null and the
        /// call throw.
        /// </summary>
        private static void Invoke(object target, string method) =>
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, new object[] { null, EventArgs.Empty });

        /// <summary>
        /// While the next modal dialog runs, answers the first open form that answer accepts;
        /// after 15 seconds every open form is cancelled, so a test never hangs on a dialog.
        /// </summary>
        private static void Answer(Func<Form, bool> answer)
        {
            // A Windows Forms timer ticks on the UI thread through the message loop that the modal
            // dialog runs, so the handler can work on forms while ShowDialog blocks the test.
            Timer timer = new Timer { Interval = 200 };
            DateTime giveUp = DateTime.Now.AddSeconds(15);
            timer.Tick += (sender, e) =>
            {
                // OpenForms is copied with ToList because closing a form changes the collection
                // during the loop.
                foreach (Form form in System.Windows.Forms.Application.OpenForms.Cast<Form>().ToList())
                {
                    // Past the deadline each tick cancels and closes every open form instead of
                    // looking for a match.
                    if (DateTime.Now > giveUp)
                    {
                        form.DialogResult = DialogResult.Cancel;
                        form.Close();
                    }
                    else if (answer(form))
                    {
                        // Disposing the timer on the first accepted form stops further ticks, so
                        // one call answers exactly one dialog.
                        timer.Dispose();
                        return;
                    }
                }
            };
            timer.Start();
        }

        /// <summary>
        /// Lists every nested control depth first, each control followed by its descendants.
        /// </summary>
        private static IEnumerable<Control> AllControls(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(AllControls(c)));

        /// <summary>
        /// One ArrayList serves as both the page collection and the manager whose OptionsPages is
        /// itself, so pages the package adds or removes show up in the list the test inspects.
        /// </summary>
        private sealed class Pages : ArrayList, IPropertyPageCollection, IPropertyPageManager
        {
            public void Add(IPropertyPage value) => base.Add(value);
            public void Insert(int index, IPropertyPage value) => base.Insert(index, value);
            public void Remove(IPropertyPage value) => base.Remove(value);
            IPropertyPage IPropertyPageCollection.this[int index] => (IPropertyPage)base[index];
            public IPropertyPageCollection OptionsPages => this;
        }

        [Fact]
        public void EnumViewerShowsTheEnumInTheActiveLanguage()
        {
            Services services = new Services();
            Pages pages = new Pages();
            services.Items[typeof(IPropertyPageManager)] = pages;
            pages.Add(new EnumAddinPropertyPage(services));
            EnumViewerControl viewer = new EnumViewerControl(services);
            // The viewer exists before the item is set, so it picks up the enum through
            // ActiveItemChanged and renders it in the active C# language.
            services.Browser.ActiveItem = FindType(services.Load("Sample"), "Access");
            Assert.True(viewer.Enabled);
            // Lines are trimmed and blank ones dropped, so only the rendered text and its order
            // are compared, not indentation.
            Assert.Equal(new[] { "[Flags]", "public enum Access", "{", "None = 0,", "Read = 1,", "Write = 2,", "Execute = 4,", "ReadWrite = 3", "}" },
                viewer.Text.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0));

            // Shapes comes from the one loaded assembly; a class leaves the viewer disabled.
            services.Browser.ActiveItem = FindType(services.Manager.Assemblies.Cast<IAssembly>().Single(), "Shapes");
            Assert.False(viewer.Enabled);
        }


        [Fact]
        public void PackagePlacesEveryCommandOfTheMenuDefinitionAndUnloadTakesThemAway()
        {
            // The static registry is cleared first so that queries from other tests cannot affect
            // the emptiness checks after Unload.
            QueryCommandRegistry.GetAllCommands().Clear();
            Services services = new Services();
            Pages pages = new Pages();
            services.Items[typeof(IPropertyPageManager)] = pages;
            ICommandBarManager bars = Bars(services);
            Resources.MyPackage package = new Resources.MyPackage();
            package.Load(services);
            PowerCommands.Configuration.Addin.AddinConfiguration definition = PowerCommands.Configuration.Addin.AddinConfiguration.Instance;
            // Looks the item up by text in the first menu or context menu its placement names;
            // null means the command is not on that bar.
            Func<PowerCommands.Configuration.Addin.MenuItem, ICommandBarItem> placed = item =>
                CommandItemFinder.Find(bars.CommandBars[item.Placement.Menus.Concat(item.Placement.ContextMenus).First().Id].Items, item.Text);
            Assert.Equal(14, definition.MenuItems.Count);
            Assert.All(definition.MenuItems, item => Assert.NotNull(placed(item)));
            Assert.IsType<EnumAddinPropertyPage>(pages.Cast<IPropertyPage>().Single());
            Assert.NotNull(services.WindowManager.Windows["EnumViewerWindow"]);
            // Kept as a function so the same lookup on the type context menu can be repeated after
            // Unload and after a later save.
            Func<ICommandBarItem> runQuery = () => CommandItemFinder.Find(bars.CommandBars["Browser.TypeDeclaration"].Items, "Run Query");
            Assert.NotNull(runQuery());

            package.Unload();
            Assert.All(definition.MenuItems, item => Assert.Null(placed(item)));
            Assert.Empty(pages);
            Assert.Empty(services.WindowManager.Windows);
            Assert.Empty(QueryCommandRegistry.GetAllCommands());
            // Every bar named by the query type registry must be left without a Run Query item.
            Assert.All(QueryTypeRegistry.GetCommandBarNames().Values, bar => Assert.Null(CommandItemFinder.Find(bars.CommandBars[bar].Items, "Run Query")));
            // A query saved afterwards puts no submenu back.
            QueryCommandInitializer.AddQuery(new ReflectorQuery("-1", "x.dll|Later|Type|Output Window|True"));
            Assert.Null(runQuery());
        }

        // With /compatible (and under Mono) CommandTarget makes CommandBarManager2 on the form;
        // the package loads there, leaving out Disassembler Text Size, whose check boxes it lacks.
        [Fact]
        public void PackageLoadsOnCompatibleCommandBars()
        {
            QueryCommandRegistry.GetAllCommands().Clear();
            Services services = new Services();
            services.Items[typeof(IPropertyPageManager)] = new Pages();
            using (Form form = new Form())
            {
                // The CommandBarManager2 is passed in instead of the default CommandBarManager
                // that Bars makes, and it receives the same menus.
                ICommandBarManager bars = Bars(services, new CommandBarManager2(form));
                new Resources.MyPackage().Load(services);
                Assert.NotNull(CommandItemFinder.Find(bars.CommandBars["Tools"].Items, "Query Editor"));
                Assert.Null(CommandItemFinder.Find(bars.CommandBars["View"].Items, "Disassembler Text Size"));
            }
        }

        [Fact]
        public void BitFlagConverterTurnsMaskIntoMembersAndBack()
        {
            Services services = new Services();
            // The converter exists before the item is set, so it must pick up the enum through
            // ActiveItemChanged.
            FrmBitFlagConverter converter = new FrmBitFlagConverter(services);
            services.Browser.ActiveItem = FindType(services.Load("Sample"), "Access");
            // Controls are found by their designer names; the handlers below are private and are
            // reached through Invoke.
            TextBox mask = (TextBox)converter.Controls["txtBitMask"];
            CheckedListBox members = (CheckedListBox)converter.Controls["lstEnumItems"];
            Assert.True(converter.Enabled);
            // Each member is shown as its name with its value in braces, in declaration order.
            Assert.Equal(new[] { "None {0}", "Read {1}", "Write {2}", "Execute {4}", "ReadWrite {3}" }, members.Items.Cast<string>());

            // Mask 5 is 4 + 1, so Read and Execute are checked and None (0) is checked as well;
            // Write (2) and ReadWrite (3) stay off because bit 2 is clear.
            mask.Text = "5";
            Invoke(converter, "txtBitMask_Leave");
            Assert.Equal(new[] { "None {0}", "Read {1}", "Execute {4}" }, members.CheckedItems.Cast<string>());

            // Members that share bits combine: Read (1) with ReadWrite (3) is 3.
            members.SetItemChecked(3, false);
            // Index 3 is Execute and index 4 is ReadWrite; with None and Read still checked the
            // mask becomes 0 | 1 | 3 = 3.
            members.SetItemChecked(4, true);
            Invoke(converter, "lstEnumItems_SelectedValueChanged");
            Assert.Equal("3", mask.Text);

            // A negative member keeps the bits of its own type: int.MinValue is bit 31.
            services.Browser.ActiveItem = FindType(services.Manager.Assemblies.Cast<IAssembly>().Single(), "Signed");
            // 2147483649 is 2^31 + 1, which does not fit in an int; it checks Low (1) and High,
            // whose value is shown as the unsigned 2147483648 rather than int.MinValue.
            mask.Text = "2147483649";
            Invoke(converter, "txtBitMask_Leave");
            Assert.Equal(new[] { "Low {1}", "High {2147483648}" }, members.CheckedItems.Cast<string>());

            // A class is no enum: the list empties and the panel is disabled.
            services.Browser.ActiveItem = FindType(services.Manager.Assemblies.Cast<IAssembly>().Single(), "Shapes");
            Assert.Empty(members.Items);
            Assert.False(converter.Enabled);
        }

        // The application's menus and browser context menus, as the shell makes them.
        private static ICommandBarManager Bars(Services services, ICommandBarManager bars = null)
        {
            // A fresh CommandBarManager is used unless one is passed; the manager is registered as
            // the service before any menu is added.
            bars = bars ?? new CommandBarManager();
            services.Items[typeof(ICommandBarManager)] = bars;
            ICommandBar menuBar = bars.CommandBars.AddMenuBar("MenuBar");
            foreach (string menu in new[] { "File", "Edit", "View", "Tools", "Help" })
                menuBar.Items.AddMenu(menu, "&" + menu);
            // Each public field of StandardContextMenus is read as a static string and used as a
            // context menu id.
            foreach (FieldInfo context in typeof(StandardContextMenus).GetFields())
                bars.CommandBars.AddContextMenu((string)context.GetValue(null));
            return bars;
        }

        [Fact]
        public void MenuDefinitionPlacesCommandsThatRunWhenClicked()
        {
            ConfigurationStore store = new ConfigurationStore();
            // Referenced By is switched off in the PowerCommands section before the services are
            // built, so the menu builder finds it disabled.
            store["Reflector.PowerCommands"].SetProperty("Referenced By", "False");
            Services services = new Services(store);
            ICommandBarManager bars = Bars(services);
            // The window is registered in advance under the BitFlagConverter identifier so the
            // command can show it; the test keeps the Window to read Visible.
            Window converterWindow = (Window)services.WindowManager.Windows.Add("BitFlagConverter", new Control(), "Bit Flag Converter");
            CommandBars.UniqueCommandList commands = new CommandBars.UniqueCommandList();
            commands.AddItem(new BitFlagConverter(services));
            commands.AddItem(new ReferencedBy(services));
            // MenuBuilder places only the two commands in the list, using the services for the
            // bars and the configuration.
            new CommandBars.MenuBuilder(services, commands).Initialize();

            ICommandBarItem converter = CommandItemFinder.Find(bars.CommandBars["Tools"].Items, "Bit Flag Converter");
            Assert.NotNull(CommandItemFinder.Find(bars.CommandBars["Browser.TypeDeclaration"].Items, "Bit Flag Converter"));
            // The click goes through reflection on the concrete item type, which must declare a
            // public parameterless PerformClick.
            converter.GetType().GetMethod("PerformClick", Type.EmptyTypes).Invoke(converter, null);
            Assert.True(converterWindow.Visible);
            // A command switched off in the configuration is placed but hidden.
            Assert.False(CommandItemFinder.Find(bars.CommandBars["Browser.Assembly"].Items, "Referenced By").Visible);
        }

        [Fact]
        public void FileCheckerAnswersForItsOwnFile()
        {
            // Exists answers for the path the checker was built with: the compiled Sample.dll is
            // found, and a name that was never written is not.
            Assert.True(new NS060.FileChecker(Path.Combine(Folder.Value, "Sample.dll")).Exists());
            Assert.False(new NS060.FileChecker(Path.Combine(Folder.Value, "Missing.dll")).Exists());
        }

        [Fact]
        public void ReferencedByListsTheAssembliesThatReferenceOne()
        {
            Services services = new Services();
            IAssembly sample = services.Load("Sample");
            IAssembly user = services.Load("User");
            services.Load("Other");
            ReferencedBy command = new ReferencedBy(services);
            // The Dictionary indexer throws for a missing key, so constructing ReferencedBy must
            // already have added the AssemblyListView window.
            Window window = services.WindowManager.Windows["AssemblyListView"];

            // With a module as the active item the command lists the assemblies that reference its
            // assembly; only User references Sample, so Other is left out.
            services.Browser.ActiveItem = sample.Modules[0];
            command.Execute(null, EventArgs.Empty);
            Assert.Equal(new[] { user.ToString() }, ((ListView)window.Content).Items.Cast<ListViewItem>().Select(i => i.Text));
            Assert.True(window.Visible);

            // From the reference inside User the same list comes; an assembly nothing uses gives none.
            services.Browser.ActiveItem = user.Modules[0].AssemblyReferences.Cast<IAssemblyReference>().Single(r => r.Name == "Sample");
            command.Execute(null, EventArgs.Empty);
            Assert.Equal(new[] { user.ToString() }, ((ListView)window.Content).Items.Cast<ListViewItem>().Select(i => i.Text));
            services.Browser.ActiveItem = user.Modules[0];
            command.Execute(null, EventArgs.Empty);
            Assert.Empty(((ListView)window.Content).Items);
        }

        [Fact]
        public void SavedQueryOpensAgainAndRunsToAFile()
        {
            // The query commands are kept in a static registry that the query editor fills.
            QueryCommandRegistry.GetAllCommands().Clear();
            // A query stored in the Queries section before Initialize reads it, so the editor
            // starts with one saved query already known.
            ConfigurationStore store = new ConfigurationStore();
            store["Reflector.PowerCommands.Queries"].SetProperty("0", "none.dll|Placeholder|Assembly Manager|Output Window|False");
            QueryCommandInitializer.Initialize(new Services(store));
            // An editor made with null services is enough to create and save a query.
            FrmQuery editor = new FrmQuery(null);
            editor.NewQuery();
            string template = editor.SourceCode.Text;
            // The appended comment makes the saved text differ from the template, so the file
            // check proves that the edited source was written.
            string source = editor.SourceCode.Text = template + "// edited";
            // Saved under the proposed name.
            Answer(form =>
            {
                if (!(form is FrmSaveQuery)) return false;
                form.Controls["txtLocation"].Text = Folder.Value;
                ((ComboBox)form.Controls["cboOutputType"]).SelectedItem = "Text File";
                ((Button)form.Controls["btnSave"]).PerformClick();
                return true;
            });
            // Run shows the save dialog modally; the Answer armed just before fills in the
            // location and output type and clicks Save.
            new SaveQueryCommand2(editor, null, null).Run();
            // The proposed name New Query is saved as New_Query.cs in the chosen folder.
            Assert.Equal(source, File.ReadAllText(Path.Combine(Folder.Value, "New_Query.cs")));
            editor.NewQuery();
            // A second NewQuery gives back the same template, so the template does not depend on
            // earlier edits.
            Assert.Equal(template, editor.SourceCode.Text);

            // Reopened from the saved settings, as at the next start, then run.
            MemoryStream saved = new MemoryStream();
            // Saving to memory and loading into a new store stands for the next start without
            // writing a file; the new Services is built on the loaded store.
            store.Save(saved);
            ConfigurationStore loaded = new ConfigurationStore();
            loaded.Load(new MemoryStream(saved.ToArray()));
            Services services = new Services(loaded);
            IAssembly sample = services.Load("Sample");
            QueryCommandInitializer.Initialize(services);
            FrmQuery reopened = new FrmQuery(services);
            Answer(form =>
            {
                if (!(form is FrmOpenQuery)) return false;
                ListBox queries = (ListBox)form.Controls["lstSavedQueries"];
                queries.SelectedItem = queries.Items.Cast<ReflectorQuery>().Single(q => q.Name == "New Query");
                ((Button)form.Controls["btnOpen"]).PerformClick();
                return true;
            });
            new OpenQueryCommand(reopened, null, null).Run();
            Assert.Equal("Text File", reopened.GetQuery().OutputType);
            Assert.Equal(source, reopened.SourceCode.Text);

            string output = Path.Combine(Folder.Value, "names.txt");
            // Registering a BuildQueryCommand under Build lets RunQueryCommand compile the query
            // first, which leaves New_Query.dll in the folder.
            QueryCommandRegistry.GetAllCommands()["Build"] = new BuildQueryCommand(reopened, null);
            // Output to a text file makes the run ask for a path in a save dialog, which SaveAs
            // answers.
            Answer(form => SaveAs(form, output));
            new RunQueryCommand(reopened, null).Run();
            // The output window's text is the failure message, so any compile or run errors show
            // if no file was written.
            string errors = ((RichTextBox)services.WindowManager.Windows[QueryCommandInitializer.OutputWindowName].Content).Text;
            Assert.True(File.Exists(output), errors);
            // The template query writes one line per loaded assembly, and Sample is the only one
            // loaded here.
            Assert.Equal(new[] { sample.ToString() }, File.ReadAllLines(output));
            Assert.True(File.Exists(Path.Combine(Folder.Value, "New_Query.dll")));
        }

        [Fact]
        public void QueryOutputWindowEndsEveryLine()
        {
            // The fake manager holds the RichTextBox under the output window's name, which is
            // where QueryOutputWindow finds it.
            WindowManager manager = new WindowManager();
            RichTextBox box = new RichTextBox();
            manager.Windows.Add(QueryCommandInitializer.OutputWindowName, box, "Query Output");
            QueryOutputWindow output = new QueryOutputWindow(manager, QueryCommandInitializer.OutputWindowName);
            output.WriteLine("5");
            output.WriteLine("Types");
            // Each WriteLine ends its own line, so two writes leave a trailing empty entry in
            // Lines.
            Assert.Equal(new[] { "5", "Types", "" }, box.Lines);
        }

        [Fact]
        public void ShippedQueriesInstallAtFirstStartAndAnswerWhatTheirNamesSay()
        {
            // Written into the shared folder by this test: a flags enum and a plain enum, an
            // interface implemented in two namespaces, a method that throws, and an explicit
            // interface implementation.
            Compile(@"namespace Shipped {
                [System.Flags] public enum Access { Read = 1 }
                public enum Color { Red }
                public interface IShape { int Area(); }
                public class Square : IShape, System.IDisposable {
                    public int Area() { throw new System.NotSupportedException(); }
                    void System.IDisposable.Dispose() { }
                }
            }
            namespace Shipped.More { public class Circle : Shipped.IShape { public int Area() { return 0; } } }", Path.Combine(Folder.Value, "Shipped.dll"));
            Services services = new Services();
            services.Load("Sample");
            IAssembly shipped = services.Load("Shipped");
            QueryCommandInitializer.Initialize(services);
            // With no saved queries in the store, Initialize installs the shipped set of 25.
            Assert.Equal(25, QueryCommandInitializer.GetQueries().Count);
            // Each query runs as QueryWindowBase runs it: made from its DLL, given the assembly
            // manager and, but for an Assembly Manager query, the browser's active item.
            Func<string, object, IAssemblyManagerQuery> query = (name, activeItem) =>
            {
                IAssemblyManagerQuery instance = AssemblyManagerQueryFactory.CreateInstance(name);
                instance.AssemblyManager = services.Manager;
                (instance as IHaveActiveItem)?.SetActiveItem(activeItem);
                return instance;
            };
            const string Code = "code://Shipped:0.0.0.0/";
            Assert.Equal(new[] { Code + "type:Shipped.Access" },
                query("List Enums with FlagsAttribute", shipped).ExecuteQueryForListView().Select(i => i.ToString()));
            // Counts cover every loaded assembly: Sample has Access, Signed and Shapes (3),
            // Shipped has Access, Color, IShape and Square (4), Shipped.More has Circle (1), and
            // the empty name counts types outside any namespace.
            Assert.Equal(new[] { ": 2", "Sample: 3", "Shipped: 4", "Shipped.More: 1" },
                query("Type Count by Namespace All Assemblies", null).ExecuteQueryForConsole());
            // Square.Area throws NotSupportedException; the explicit Dispose throws nothing and is
            // not listed.
            Assert.Equal(new[] { "Area: NotSupportedException" }, query("Exceptions Thrown", FindType(shipped, "Square")).ExecuteQueryForConsole());
            IMethodDeclaration area = FindType(shipped, "IShape").Methods.Cast<IMethodDeclaration>().Single();
            // Base types now resolve: the walk loads mscorlib into the assembly list.
            services.Manager.Resolver = new TranslationTests.FrameworkResolver { Manager = services.Manager };
            // Both implementations of IShape.Area are found, including the one in Shipped.More.
            Assert.Equal(new[] { Code + "method:Shipped.Square/Area():System.Int32", Code + "method:Shipped.More.Circle/Area():System.Int32" },
                query("Find Implementations", area).ExecuteQueryForListView().Select(i => i.ToString()));
            // Only the explicit IDisposable.Dispose counts as a private override; Area is public.
            Assert.Equal(new[] { "Square.System.IDisposable.Dispose() : Void" }, query("Private Method Overrides", shipped.Modules[0]).ExecuteQueryForConsole());
        }

        // The file dialog is a form of its own under Mono: its editable file name box and Save button.
        private static bool SaveAs(Form dialog, string fileName)
        {
            // Matches the button by its text with any & accelerator removed; returning false lets
            // Answer keep waiting for another form.
            Button save = AllControls(dialog).OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") == "Save");
            if (save == null) return false;
            // The file name box is the plain ComboBox in drop-down style; the exact type check
            // skips subclasses.
            AllControls(dialog).OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = fileName;
            save.PerformClick();
            return true;
        }

        [Fact]
        public void OpenWithWritesTheMemberBeforeStartingTheApplication()
        {
            string copy = Path.Combine(Folder.Value, "seen.cs");
            string script = Path.Combine(Folder.Value, "copier.sh");
            ConfigurationStore store = new ConfigurationStore();
            // One Open With entry named Copier that points at the script.
            store["Reflector.PowerCommands.OpenWith"].SetProperty("0", "Copier|" + script);
            Services services = new Services(store);
            IMethodDeclaration area = FindType(services.Load("Sample"), "Shapes").Methods.Cast<IMethodDeclaration>().Single(m => m.Name == "Area");
            OpenWithCommand command = new OpenWithCommand(services);
            services.Browser.ActiveItem = area;

            Answer(form =>
            {
                if (!(form is FrmOpenWith)) return false;
                ListBox applications = AllControls(form).OfType<ListBox>().Single();
                applications.SelectedIndex = 0;
                AllControls(form).OfType<Button>().Single(b => b.Text == "Open").PerformClick();
                return true;
            });
            command.Execute(null, EventArgs.Empty);

            // The export is expected under the Personal folder with a Reflector\Exports suffix and
            // named after the method.
            string export = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\Reflector\Exports", "Area.cs");
            string written = File.ReadAllText(export);
            Assert.Contains("Area(int w, int h)", written);
            Assert.Contains("return", written);
            // The script runs as its own process, so the copy is polled for up to ten seconds, 100
            // times 100 ms.
            for (int wait = 0; wait < 100 && !File.Exists(copy); wait++) System.Threading.Thread.Sleep(100);
            // The copy must equal the export, so the application started only after the file was
            // fully written.
            Assert.Equal(written, File.ReadAllText(copy));
            // The export lies outside the test folder, so it is removed here.
            File.Delete(export);
        }
    }
}
