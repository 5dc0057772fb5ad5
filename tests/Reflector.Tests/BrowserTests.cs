/*
 * Tests for the browser's UI layer. They cover command bars routed through a CommandRouter,
 * compatible-mode menus, icons for members that can't be resolved, the resource viewer, the
 * navigation history, export to source files and the assembly tree. Several tests compile a small
 * assembly with CSharpCodeProvider into a fresh temp folder and load it with AssemblyManager2.
 * References are found through CacheResolver, which looks them up in the assembly cache and loads
 * them through the same manager. The tree test registers its services in a Hashtable and exposes
 * them to the browser through ServiceProvider.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Resources;
using System.Windows.Forms;
using Microsoft.CSharp;
using Reflector.Application;
using Reflector.CodeModel;
using Reflector.Common;
using Reflector.Documentation;
using Reflector.Metadata;
using Reflector.NS048;
using Xunit;

namespace Reflector.Tests
{
    public class BrowserTests
    {
        /// <summary>
        /// Records each executed command name in call order. QueryStatus reports only
        /// "Application.OpenFile" as available, and only while Available is true, so the Copy click
        /// later in the test is expected to add nothing to Executed.
        /// </summary>
        private sealed class Target : ICommandTarget
        {
            public readonly List<string> Executed = new List<string>();
            /// <summary>
            /// Cleared by the test to make the open command unavailable, which the drop-down
            /// handler then turns into disabled items.
            /// </summary>
            public bool Available = true;
            public void Execute(string commandName) { this.Executed.Add(commandName); }
            public bool QueryStatus(string commandName) { return this.Available && commandName == "Application.OpenFile"; }
        }

        // The menu bar, tool bar and a context menu built as CommandTarget and the browser build
        // them: buttons carry their command in Value, menus refresh their state on DropDown.
        [Fact]
        public void CommandBarsRouteButtonsAndShortcutsToTheCommandTarget()
        {
            Target target = new Target();
            CommandRouter router = new CommandRouter();
            router.AddTarget(target);
            // One handler shared by every button: it reads the command name from the clicked
            // button's Value at click time, so setting Value after AddButton is enough.
            EventHandler click = (sender, e) => router.Execute((string) ((ICommandBarButton) sender).Value);
            using (CommandBarManager manager = new CommandBarManager())
            {
                ICommandBarMenu file = manager.CommandBars.AddMenuBar("MenuBar").Items.AddMenu("File", "&File");
                // Item enabled state is only recomputed here, from QueryStatus of each item's
                // Value, so the final shortcut assertions depend on this handler being attached.
                file.DropDown += (sender, e) =>
                {
                    foreach (ICommandBarItem item in file.Items)
                        item.Enabled = router.QueryStatus((string) item.Value);
                };
                file.Items.AddButton("&Open Assembly...", null, click, Keys.Control | Keys.O).Value = "Application.OpenFile";
                manager.CommandBars.AddToolBar("ToolBar").Items.AddButton("&Open...", null, click, Keys.F5).Value = "Application.OpenFile";
                ICommandBar context = manager.CommandBars.AddContextMenu("Browser.Default");
                context.Items.AddSeparator();
                context.Items.AddButton("&Copy", null, click, Keys.Control | Keys.C).Value = "ActiveItem.Copy";

                // The menu is looked up by its identifier "File", not by its display text "&File".
                Assert.Same(file, manager.CommandBars["File"]);
                // In this mode the manager hosts a MenuStrip, and File is its first item.
                ToolStripMenuItem fileView = (ToolStripMenuItem) manager.Controls.OfType<MenuStrip>().Single().Items[0];
                Assert.Equal("&Open Assembly...", fileView.DropDownItems[0].Text);
                // The context menu's separator sits at index 0, so the Copy view is at index 1.
                MenuItem copyView = ((ContextMenu) context).MenuItems[1];
                Assert.Equal(Shortcut.CtrlC, copyView.Shortcut);

                // Ctrl+O and F5 both carry "Application.OpenFile", which gives the two identical
                // entries asserted below; the Copy click contributes none.
                Assert.True(manager.PerformShortcut(Keys.Control | Keys.O));
                Assert.True(manager.PerformShortcut(Keys.F5));
                copyView.PerformClick();
                Assert.Equal(new[] { "Application.OpenFile", "Application.OpenFile" }, target.Executed);

                // Unavailable: the drop-down disables the button (and its view), so the keys do nothing.
                target.Available = false;
                // With the button disabled the shortcut is not handled, and Executed stays at the
                // two earlier entries.
                Assert.False(manager.PerformShortcut(Keys.Control | Keys.O));
                Assert.False(fileView.DropDownItems[0].Enabled);
                Assert.Equal(2, target.Executed.Count);
            }
        }
        // Compatible mode (Mono): items inserted at a position, as the add-in menus are, show in
        // the menu at that position, as do items added as a range, and removing by index removes
        // the same entry.
        [Fact]
        public void CompatibleCommandBarsShowInsertedItemsWhereTheyAreInserted()
        {
            using (Form form = new Form())
            {
                // CommandBarManager2 attaches MenuItem-based menus to the given form; the test
                // reads the MenuItem views directly.
                ICommandBarMenu tools = new CommandBarManager2(form).CommandBars.AddMenuBar("MenuBar").Items.AddMenu("Tools", "&Tools");
                tools.Items.AddButton("&Analyze", null);
                // Inserting at 0 puts the Add-in submenu before the earlier Analyze button, and
                // the submenu carries its own Run button.
                tools.Items.InsertMenu(0, "Tools.AddIn", "&Add-in").Items.AddButton("&Run", null);
                // The separator at index 1 lands between Add-in and Analyze and shows as "-".
                tools.Items.InsertSeparator(1);
                Menu.MenuItemCollection views = ((MenuItem) tools).MenuItems;
                Assert.Equal(new[] { "&Add-in", "-", "&Analyze" }, views.Cast<MenuItem>().Select(m => m.Text));
                Assert.Equal("&Run", views[0].MenuItems[0].Text);
                // Removing index 1 takes out the separator in both the item list and the visible
                // menu.
                tools.Items.RemoveAt(1);
                Assert.Equal(new[] { "&Add-in", "&Analyze" }, views.Cast<MenuItem>().Select(m => m.Text));
                // After the removal Analyze is at index 1; it is removed and re-added as a range,
                // and it must end up back in the same place.
                ICommandBarItem analyze = tools.Items[1];
                tools.Items.Remove(analyze);
                tools.Items.AddRange(new[] { analyze });
                Assert.Equal(new[] { "&Add-in", "&Analyze" }, views.Cast<MenuItem>().Select(m => m.Text));
            }
        }

        // Members whose declarations can't be reached still get an icon and a colour: a property
        // of a type that isn't loaded, and a method of an array of arrays.
        [Fact]
        public void UnresolvedPropertyAndArrayOfArraysMethodGetIconAndColour()
        {
            // A reference to a type that no loaded assembly declares, so nothing behind it can be
            // resolved.
            CodeModel.Memory.TypeReference lost = new CodeModel.Memory.TypeReference { Name = "Lost", Namespace = "Gone" };
            // Even though the property's declaration can't be found, an image index is still
            // returned.
            Assert.Equal(166, ImageIndexResolver.GetMemberImageIndex(new CodeModel.Memory.PropertyReference { Name = "Value", DeclaringType = lost }));
            // An array whose element type is itself an array of the unresolved type.
            CodeModel.Memory.ArrayType jagged = new CodeModel.Memory.ArrayType { ElementType = new CodeModel.Memory.ArrayType { ElementType = lost } };
            // With no declaration to inspect, the colour falls back to the palette's default.
            Assert.Equal(ImageIndexResolver.ColorPalette.GetDefaultColor(), ImageIndexResolver.GetMemberColorIndex(new CodeModel.Memory.MethodReference { Name = "Get", DeclaringType = jagged }));
        }

        // A .resources file embedded in an assembly the test builds, loaded by the metadata reader
        // and shown by the resource viewer as one row per entry: name, value, type.
        [Fact]
        public void ResourceViewerListsTheEntriesOfAResourcesFile()
        {
            // A GUID in "N" format (no hyphens) gives each run its own folder, so runs never
            // collide.
            string folder = Path.Combine(Path.GetTempPath(), "BrowserTests" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string resources = Path.Combine(folder, "Strings.resources");
            // Disposing the writer is what writes the file, and the file must exist before it is
            // embedded below.
            using (ResourceWriter writer = new ResourceWriter(resources))
            {
                // A string entry and an int entry, which produce the System.String and
                // System.Int32 type column values.
                writer.AddResource("Greeting", "hello");
                writer.AddResource("Answer", 42);
            }
            // A 1x1 GIF that loops two frames (NETSCAPE2.0 block), red then blue.
            string gif = Path.Combine(folder, "Spin.gif");
            File.WriteAllBytes(gif, new byte[] { 0x47, 0x49, 0x46, 0x38, 0x39, 0x61, 1, 0, 1, 0, 0x80, 0, 0, 0xff, 0, 0, 0, 0, 0xff,
                0x21, 0xff, 11, 0x4e, 0x45, 0x54, 0x53, 0x43, 0x41, 0x50, 0x45, 0x32, 0x2e, 0x30, 3, 1, 0, 0, 0,
                0x21, 0xf9, 4, 0, 10, 0, 0, 0, 0x2c, 0, 0, 0, 0, 1, 0, 1, 0, 0, 2, 2, 0x44, 1, 0,
                0x21, 0xf9, 4, 0, 10, 0, 0, 0, 0x2c, 0, 0, 0, 0, 1, 0, 1, 0, 0, 2, 2, 0x4c, 1, 0, 0x3b });
            // Both files are embedded into the output assembly, and the lookups below find them by
            // their file names.
            CompilerParameters parameters = new CompilerParameters { OutputAssembly = Path.Combine(folder, "Res.dll") };
            parameters.EmbeddedResources.Add(resources);
            parameters.EmbeddedResources.Add(gif);
            // The source is a single empty class that only carries the embedded resources.
            Assert.False(new CSharpCodeProvider().CompileAssemblyFromSource(parameters, "class C { }").Errors.HasErrors);
            // The assembly is read by the metadata reader, and its resources are materialised as
            // IResource values.
            IResource[] embedded = new AssemblyManager2().LoadFile(parameters.OutputAssembly).Resources.Cast<IResource>().ToArray();
            IResource resource = embedded.Single(r => r.Name == "Strings.resources");

            using (Form form = new Form())
            {
                ResourceViewer viewer = new ResourceViewer(new CommandBarManager2(form));
                form.Controls.Add(viewer);
                viewer.Value = resource;
                ListView list = viewer.Controls.OfType<ListView>().Single();
                // Each row is joined as name|value|type and sorted, so the assertion doesn't
                // depend on the list order; "Answer" sorts before "Greeting".
                string[] rows = list.Items.Cast<ListViewItem>().Select(i => string.Join("|", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))).OrderBy(r => r).ToArray();
                Assert.Equal(new[] { "Answer|42|System.Int32", "Greeting|hello|System.String" }, rows);

                // An animated image shows its first frame.
                viewer.Value = embedded.Single(r => r.Name == "Spin.gif");
                // For an image resource the viewer's first child holds a PictureBox, which is
                // where the frame is shown.
                Bitmap shown = (Bitmap)viewer.Controls[0].Controls.OfType<PictureBox>().Single().Image;
                Assert.Equal(Color.Red.ToArgb(), shown.GetPixel(0, 0).ToArgb());
            }
        }
        // The disassembler's tab history as an assembly unload leaves it: the entry shown ("a")
        // goes with the assembly while a newer one ("b") stays, and navigation goes on from there.
        [Fact]
        public void TabHistoryGoesOnAfterTheShownEntryIsUnloaded()
        {
            Reflector.History.NavigationHistory<string> history = new Reflector.History.NavigationHistory<string>();
            // After "a" then "b", Back makes "a" current and leaves "b" as the forward entry.
            history.CurrentItem = "a";
            history.CurrentItem = "b";
            history.Back();
            // Validate drops entries that fail the predicate; the current "a" goes, and the
            // history moves on to "b".
            history.Validate(item => item != "a");
            Assert.Equal("b", history.CurrentItem);
            history.CurrentItem = "c";
            // "c" is added after "b", so stepping back returns "b".
            Assert.Equal("b", history.Back());
        }

        /// <summary>
        /// Looks up a referenced assembly's location in the default assembly cache and loads it
        /// through the same manager; it returns null when the cache has no location. Manager must
        /// be set before any load that resolves references.
        /// </summary>
        private sealed class CacheResolver : IAssemblyResolver
        {
            public IAssemblyManager Manager;
            public IAssembly Resolve(IAssemblyReference value, string localPath)
            {
                string location = new DefaultAssemblyCache().QueryLocation(value, localPath);
                return (location != null) ? this.Manager.LoadFile(location) : null;
            }
        }

        // File > Export as AssemblyItem starts it: the Export window's Start runs the helper, which
        // writes one C# file per type into a folder per namespace.
        [Fact]
        public void ExportWritesTheDecompiledTypesAsSourceFiles()
        {
            string folder = Path.Combine(Path.GetTempPath(), "BrowserTests" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            CompilerParameters parameters = new CompilerParameters { OutputAssembly = Path.Combine(folder, "Zoo.dll") };
            Assert.False(new CSharpCodeProvider().CompileAssemblyFromSource(parameters,
                "namespace Zoo { public class Animal { } public class Cat : Animal { public int Lives; public int Meow(int times) { return times * Lives; } } }").Errors.HasErrors);
            AssemblyManager2 assemblyManager = new AssemblyManager2();
            // The resolver is set before LoadFile, so the base types the exported code refers to
            // can be resolved.
            assemblyManager.Resolver = new CacheResolver { Manager = assemblyManager };
            IAssembly assembly = assemblyManager.LoadFile(parameters.OutputAssembly);
            string output = Path.Combine(folder, "Source");

            ExportHelper helper = new ExportHelper(assembly, assemblyManager, new CSharp(), new TranslatorManager(new ConfigurationStore()), "4.0");
            // Output goes to a Source subfolder, and the log lines are made relative to that path
            // below.
            helper.SetOutputDirectory(output);
            using (FrmExport form = new FrmExport())
            {
                // The form is attached to the helper before it is shown and started.
                form.Attach(helper);
                form.Show();
                form.Controls.OfType<Button>().Single(b => b.Text == "&Start").PerformClick();
                // Start hooks the form's idle handler, which writes its summary through
                // EndInvoke(BeginInvoke(...)) and so waits for itself on Mono's UI thread: unhooked here.
                System.Windows.Forms.Application.Idle -= (EventHandler)Delegate.CreateDelegate(typeof(EventHandler), form, "OnApplicationIdle");
                // A 60-second limit keeps the test from hanging if the export never reports that
                // it has finished.
                DateTime end = DateTime.Now.AddSeconds(60);
                // Pumping messages lets work posted to the UI thread run while the helper is busy.
                do { System.Windows.Forms.Application.DoEvents(); } while (helper.IsWorking() && DateTime.Now < end);
                // One more pump after the work ends lets the last log lines reach the text box.
                System.Windows.Forms.Application.DoEvents();
                // One log line per file written; a failed file would add an error line.
                string log = form.Controls.OfType<TextBox>().Single(t => t.Multiline).Text;
                // Each log line begins with the output path plus a separator, which Substring
                // strips; AssemblyInfo.cs is logged first, then the files in the Zoo folder.
                Assert.Equal(new[] { "AssemblyInfo.cs", Path.Combine("Zoo", "Animal.cs"), Path.Combine("Zoo", "Cat.cs") },
                    log.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Select(line => line.Substring(output.Length + 1)));
            }
            string cat = File.ReadAllText(Path.Combine(output, "Zoo", "Cat.cs"));
            Assert.StartsWith("namespace Zoo", cat);
            Assert.Contains("public class Cat : Animal", cat);
            Assert.Contains("return times * this.Lives;", cat);
            Assert.Contains("class Animal", File.ReadAllText(Path.Combine(output, "Zoo", "Animal.cs")));
        }
        // The services are the ones CommandTarget registers, in compatible mode (Mono).
        [Fact]
        public void TreeShowsTypesAndMembersAndGoesToBaseType()
        {
            string folder = Path.Combine(Path.GetTempPath(), "BrowserTests" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            CompilerParameters parameters = new CompilerParameters { OutputAssembly = Path.Combine(folder, "Zoo.dll") };
            // The source includes a field, an event, an overridden virtual property and methods,
            // so the type's node has several kinds of members.
            Assert.False(new CSharpCodeProvider().CompileAssemblyFromSource(parameters, @"namespace Zoo {
    public class Animal { public virtual string Name { get { return null; } } public void Feed() { } }
    public class Cat : Animal { public int Lives; public event System.EventHandler Purred; public override string Name { get { return ""cat""; } } public void Meow() { } } }").Errors.HasErrors);
            using (Form form = new Form())
            {
                // The provider reads the table at lookup time, so services registered after it is
                // created are still found.
                System.Collections.Hashtable services = new System.Collections.Hashtable();
                ServiceProvider provider = new ServiceProvider(services);
                ConfigurationStore configuration = new ConfigurationStore();
                services[typeof(IConfigurationManager)] = configuration;
                CommandRouter router = new CommandRouter();
                services[typeof(ICommandRouter)] = router;
                CommandBarManager2 commandBars = new CommandBarManager2(form);
                services[typeof(ICommandBarManager)] = commandBars;
                commandBars.CommandBars.AddMenuBar("MenuBar");
                Reflector.Browser.AssemblyBrowserTreeView tree = new Reflector.Browser.AssemblyBrowserTreeView(provider);
                services[typeof(IAssemblyBrowser)] = tree;
                // The tree and the visibility settings read the same "AssemblyBrowser"
                // configuration section.
                tree.SetConfiguration(configuration["AssemblyBrowser"]);
                tree.Dock = DockStyle.Fill;
                form.Controls.Add(tree);
                VisibilityConfiguration visibility = new VisibilityConfiguration();
                visibility.SetConfiguration(configuration["AssemblyBrowser"]);
                services[typeof(IVisibilityConfiguration)] = visibility;
                AssemblyManager2 assemblyManager = new AssemblyManager2();
                assemblyManager.Resolver = new CacheResolver { Manager = assemblyManager };
                services[typeof(IAssemblyManager)] = assemblyManager;
                form.Show();

                IAssembly assembly = assemblyManager.LoadFile(parameters.OutputAssembly);
                // The tree rebuilds its nodes from the assembly manager, and the loaded Zoo
                // assembly becomes the first node.
                tree.RefreshAssemblyList();
                Reflector.Application.Browser.AssemblyItem assemblyItem = Assert.IsType<Reflector.Application.Browser.AssemblyItem>(tree.Nodes[0]);
                Assert.Same(assembly, assemblyItem.Assembly);

                // Assembly > module > namespace > types > members, built as each node expands.
                assemblyItem.Expand();
                TreeNode module = assemblyItem.Nodes.Cast<TreeNode>().Single(n => n.Tag is IModule);
                module.Expand();
                TreeNode zoo = module.Nodes.Cast<TreeNode>().Single(n => n.Text == "Zoo");
                zoo.Expand();
                // Animal is listed before Cat, which is why Nodes[1] is taken as the Cat node.
                Assert.Equal(new[] { "Animal", "Cat" }, zoo.Nodes.Cast<TreeNode>().Select(n => ((ITypeDeclaration) n.Tag).Name));
                Reflector.Browser.TypeDeclarationItem cat = (Reflector.Browser.TypeDeclarationItem) zoo.Nodes[1];
                cat.Expand();
                // Superset is used because the node may hold further member entries; only these
                // names are required.
                Assert.Superset(new HashSet<string> { "Lives", "Purred", "Name", "Meow", ".ctor" },
                    new HashSet<string>(cat.Nodes.Cast<TreeNode>().Select(n => n.Tag).OfType<IMemberDeclaration>().Select(m => m.Name)));

                // Go To Base Type on the selected type selects Animal.
                tree.SelectedNode = cat;
                // Selecting the node makes its type declaration the tree's active item.
                Assert.Same(cat.GetTypeDeclaration(), tree.ActiveItem);
                // The command is sent through the router, and it moves the selection to the Animal
                // node under the same namespace.
                router.Execute("ActiveItem.GoToBaseType");
                Assert.Same(zoo.Nodes[0], tree.SelectedNode);
                Assert.Equal("Animal", ((ITypeDeclaration) tree.ActiveItem).Name);
            }
        }

        /// <summary>
        /// Resolves services by their Type key from the shared table; a type that was never
        /// registered yields null.
        /// </summary>
        private sealed class ServiceProvider : IServiceProvider
        {
            private readonly System.Collections.Hashtable services;
            public ServiceProvider(System.Collections.Hashtable services) { this.services = services; }
            public object GetService(Type serviceType) { return this.services[serviceType]; }
        }
    }
}
