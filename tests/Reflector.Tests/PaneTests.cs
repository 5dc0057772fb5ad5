/*
 * Drives the browser's panes on a real FrmMain against Shop.dll, which each test compiles from
 * ShopSource into its own temporary folder. LoadShop builds the file and returns an
 * AssemblyManager2 whose CacheResolver loads references into that same manager. The tests show the
 * main form, act on its controls or its command router as a user would, and use WaitFor to pump
 * Windows Forms messages until background work has filled a tree or list. Services stands in for
 * the shell's service container, handing each pane the objects it looks up by interface type.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.CSharp;
using Reflector.Analyzer;
using Reflector.CodeModel;
using Reflector.Common;
using Reflector.Documentation;
using Reflector.Metadata;
using Reflector.Review.Data;
using Xunit;

namespace Reflector.Tests
{
    public class PaneTests
    {
        /// <summary>
        /// Shop gives each pane something to find: Cart.Log is called from Cart.Add and
        /// Report.Print, Banner returns a string constant, and the nested Report.Page reads
        /// Report's private field title.
        /// </summary>
        private const string ShopSource = @"namespace Shop {
    public class Item { public string Name; public Item(string name) { this.Name = name; } }
    public class Cart {
        public Item Add(string name) { Item item = new Item(name); this.Log(name); return item; }
        public void Log(string text) { System.Console.WriteLine(text); }
        public string Banner() { return ""Welcome to the shop""; }
    }
    public class Report { private string title; public void Print(Cart cart) { cart.Log(""report""); } public class Page { public string Head(Report r) { return r.title; } } }
}";

        /// <summary>
        /// Same resolver as in the metadata tests: the location DefaultAssemblyCache returns is
        /// loaded into Manager, which must be assigned before the first resolve; a null location
        /// gives null.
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

        /// <summary>
        /// Each call compiles a new Shop.dll into a new GUID-named folder, so tests never share a
        /// file, and a compile error fails the test before any pane is made.
        /// </summary>
        private static AssemblyManager2 LoadShop(out IAssembly shop)
        {
            string folder = Path.Combine(Path.GetTempPath(), "PaneTests" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            CompilerParameters parameters = new CompilerParameters { OutputAssembly = Path.Combine(folder, "Shop.dll") };
            Assert.False(new CSharpCodeProvider().CompileAssemblyFromSource(parameters, ShopSource).Errors.HasErrors);
            AssemblyManager2 manager = new AssemblyManager2();
            // The resolver is set before loading, so any reference the panes resolve later is
            // loaded into this same manager.
            manager.Resolver = new CacheResolver { Manager = manager };
            shop = manager.LoadFile(parameters.OutputAssembly);
            return manager;
        }

        private static ITypeDeclaration Type(IAssembly assembly, string name)
        {
            // Searches every module and matches on the simple name only, so Single fails if two
            // namespaces or a nested type share the name.
            return assembly.Modules.Cast<IModule>().SelectMany(m => m.Types.Cast<ITypeDeclaration>()).Single(t => t.Name == name);
        }

        private static IMethodDeclaration Method(IAssembly assembly, string type, string name)
        {
            return Type(assembly, type).Methods.Cast<IMethodDeclaration>().Single(m => m.Name == name);
        }

        /// <summary>
        /// Polls done every 10 ms for up to 60 seconds, calling DoEvents so that queued UI messages
        /// and results posted to the form are processed on this thread. After the loop done is
        /// checked once more, and shown, when given, adds the current state to the timeout message.
        /// </summary>
        private static void WaitFor(Func<bool> done, Func<object> shown = null)
        {
            DateTime end = DateTime.Now.AddSeconds(60);
            while (!done() && DateTime.Now < end)
            {
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
            Assert.True(done(), "timed out" + (shown == null ? "" : ": " + shown()));
        }

        // Analyze a method as the browser's Analyze command does: its Depends On and Used By
        // nodes run in the background and fill with the members it calls and that call it. A
        // private field's users in a nested type are listed once.
        [Fact]
        public void AnalyzerListsUsedByAndDependsOn()
        {
            IAssembly shop;
            AssemblyManager2 manager = LoadShop(out shop);
            using (FrmMain main = new FrmMain())
            {
                // The analyzer gets the manager and a command-bar manager made on the main form;
                // the first argument is passed as null.
                FrmAnalyzer analyzer = new FrmAnalyzer(null, manager, new CommandBarManager2(main), main);
                main.Controls.Add(analyzer);
                main.Show();
                // Three roots are added in order, so Nodes[0] is Log, Nodes[1] is Add and Nodes[2]
                // is Report's only field, title; the indexes used below rely on this order.
                analyzer.Add(Method(shop, "Cart", "Log"));
                analyzer.Add(Method(shop, "Cart", "Add"));
                analyzer.Add(Type(shop, "Report").Fields.Cast<IFieldDeclaration>().Single());
                TreeView tree = analyzer.Controls.OfType<TreeView>().Single();
                Assert.Equal(3, tree.Nodes.Count);

                // Expanding a Used By node starts its search; the node first holds one blank
                // placeholder child, so the wait lasts until the first child has non-empty text.
                Func<int, string[]> usedBy = index =>
                {
                    TreeNode node = tree.Nodes[index].Nodes.Cast<TreeNode>().Single(n => n.Text == "Used By");
                    node.Expand();
                    WaitFor(() => node.Nodes.Count > 0 && node.Nodes[0].Text.Length > 0);
                    return node.Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray();
                };
                // Rows are display texts made of the name, the parameter types and the return
                // type; Log is used by Add and by Print.
                Assert.Equal(new[] { "Add(string) : Item", "Print(Cart) : void" }, usedBy(0));
                Assert.Equal(new[] { "Head(Report) : string" }, usedBy(2));

                TreeNode dependsOn = tree.Nodes[1].Nodes.Cast<TreeNode>().Single(n => n.Text == "Depends On");
                dependsOn.Expand();
                WaitFor(() => dependsOn.Nodes.Count > 0 && dependsOn.Nodes[0].Text.Length > 0);
                // Each Depends On child is a group for one assembly; its children are joined into
                // one line per group, such as mscorlib with String and Void, so all of it is
                // compared at once.
                string[] groups = dependsOn.Nodes.Cast<TreeNode>().Select(n => n.Text + ": " + string.Join(", ", n.Nodes.Cast<TreeNode>().Select(c => c.Text))).ToArray();
                // Add depends on the Item constructor, on Log and on the Item type in Shop, and on
                // String and Void from mscorlib.
                Assert.Equal(new[] { "mscorlib: System.String, System.Void", "Shop: .ctor(string) : void, Log(string) : void, Shop.Item" }, groups);

                // Expanding another node while one runs stops the first, which shows no results and
                // gets back its placeholder child.
                TreeNode stopped = tree.Nodes[1].Nodes.Cast<TreeNode>().Single(n => n.Text == "Used By");
                TreeNode next = tree.Nodes[0].Nodes.Cast<TreeNode>().Single(n => n.Text == "Depends On");
                // Both nodes are expanded before any DoEvents runs, so the Used By search for Add
                // is still pending when the second search begins.
                stopped.Expand();
                next.Expand();
                WaitFor(() => next.Nodes.Count > 0 && next.Nodes[0].Text.Length > 0);
                // An array with one empty string means the stopped node holds exactly one child,
                // and that child has no text.
                Assert.Equal(new[] { "" }, stopped.Nodes.Cast<TreeNode>().Select(n => n.Text));
            }
        }

        // A shown window opens the pane to the right of the content, with the splitter between
        // them, and the content keeps its width when the form is resized.
        [Fact]
        public void WindowOpensThePaneBesideTheContent()
        {
            using (FrmMain main = new FrmMain())
            {
                Control content = new Control();
                main.Content = content;
                // The form is shown before the window is made visible, so layout runs with real
                // sizes.
                main.Show();
                // Making the Search window visible adds a pane; the test finds it as the one child
                // docked to fill and the splitter as the only Splitter.
                main.Windows.Add("Search", new Control(), "Search").Visible = true;
                Control pane = main.Controls.Cast<Control>().Single(c => c.Dock == DockStyle.Fill);
                Splitter splitter = main.Controls.OfType<Splitter>().Single();
                int width = content.Width;
                // Widening and then narrowing by 40 pixels runs layout twice; the content must end
                // at the width it had before.
                main.Width += 40;
                main.Width -= 40;
                Assert.Equal(width, content.Width);
                // Content, splitter and pane must touch edge to edge from left to right: the
                // content ends where the splitter starts, and the splitter ends where the pane
                // starts.
                Assert.Equal(new[] { content.Right, splitter.Right }, new[] { splitter.Left, pane.Left });
            }
        }

        /// <summary>
        /// Exposes the protected ProcessCmdKey so a test can send shortcut keys without a keyboard,
        /// passing a blank Message along with the keys.
        /// </summary>
        private sealed class SearchWindow : SearchPanel
        {
            public SearchWindow(IAssemblyManager manager, IWindowManager windows, ICommandBarManager commandBars)
                : base(manager, null, windows, commandBars, new VisibilityConfiguration()) { }

            public void Press(Keys keys)
            {
                Message message = new Message();
                this.ProcessCmdKey(ref message, keys);
            }
        }

        // The search window: typed text restarts the search; Ctrl+M and Ctrl+S switch to members
        // and to strings and constants.
        [Fact]
        public void SearchFindsTypeMemberAndStringConstant()
        {
            IAssembly shop;
            AssemblyManager2 manager = LoadShop(out shop);
            using (FrmMain main = new FrmMain())
            {
                SearchWindow search = new SearchWindow(manager, main, new CommandBarManager2(main));
                main.Controls.Add(search);
                main.Show();
                ListView results = search.Controls.OfType<ListView>().Single();
                TextBox text = All(search).OfType<TextBox>().Single();
                // Each row becomes its first column and first sub-item joined by '|', and the rows
                // are sorted, so the order in the list does not matter.
                Func<string[]> rows = () => results.Items.Cast<ListViewItem>().Select(i => i.Text + "|" + i.SubItems[1].Text).OrderBy(r => r).ToArray();

                text.Text = "Cart";
                // Waits for three columns with Type first and exactly one row; the second function
                // puts the current rows into the timeout message.
                WaitFor(() => results.Columns.Count == 3 && results.Columns[0].Text == "Type" && rows().SequenceEqual(new[] { "Cart|Shop" }), () => string.Join(";", rows()));

                text.Text = "Banner";
                // The text is set before the shortcut, so the member search runs with Banner
                // already in the box.
                search.Press(Keys.Control | Keys.M);
                WaitFor(() => results.Columns.Count == 3 && results.Columns[0].Text == "Member" && rows().SequenceEqual(new[] { "Banner()|Shop.Cart" }), () => string.Join(";", rows()));

                text.Text = "welcome";
                search.Press(Keys.Control | Keys.S);
                // Lower-case "welcome" finds the constant "Welcome to the shop", so the string
                // search ignores case; the row names the method that holds the constant.
                WaitFor(() => results.Columns.Count == 3 && results.Columns[0].Text == "Item" && rows().SequenceEqual(new[] { "Banner()|Shop.Cart" }), () => string.Join(";", rows()));
            }
        }

        /// <summary>
        /// Yields every descendant depth first, each control before its own children; the text box
        /// is looked up through all levels, while the list view is found among the direct children.
        /// </summary>
        private static IEnumerable<Control> All(Control control)
        {
            foreach (Control child in control.Controls)
            {
                yield return child;
                foreach (Control inner in All(child))
                    yield return inner;
            }
        }

        /// <summary>
        /// Maps a service type to the one object registered for it; an unregistered type yields
        /// null.
        /// </summary>
        private sealed class Services : IServiceProvider
        {
            public readonly Dictionary<Type, object> Table = new Dictionary<Type, object>();
            public object GetService(Type serviceType) { object value; return this.Table.TryGetValue(serviceType, out value) ? value : null; }
        }

        // Toggle Bookmark on the item selected in the browser, wired as CommandTarget does it: the
        // bookmarks window lists the item, a second toggle takes it out, and the configuration
        // file keeps what is left.
        [Fact]
        public void BookmarkTogglesAndIsSavedInTheConfiguration()
        {
            IAssembly shop;
            AssemblyManager2 manager = LoadShop(out shop);
            string file = Path.Combine(Path.GetTempPath(), "PaneTests" + Guid.NewGuid().ToString("N") + ".cfg");
            // The store lives in memory for the whole test and is written to file only once, at
            // the end.
            ConfigurationStore store = new ConfigurationStore();
            using (FrmMain main = new FrmMain())
            {
                Services services = new Services();
                CommandRouter router = new CommandRouter();
                CommandBarManager2 commandBars = new CommandBarManager2(main);
                commandBars.CommandBars.AddMenuBar("MenuBar");
                ConfigurationBinder bookmarks = new ConfigurationBinder();
                // The bookmark binder reads the BookmarkManager section and is registered as the
                // subscription source, so the routed toggle and the bookmark list work on one set
                // of bookmarks.
                bookmarks.LoadFrom(store["BookmarkManager"]);
                VisibilityConfiguration visibility = new VisibilityConfiguration();
                visibility.SetConfiguration(store["AssemblyBrowser"]);
                services.Table[typeof(IConfigurationManager)] = store;
                services.Table[typeof(ICommandRouter)] = router;
                services.Table[typeof(ICommandBarManager)] = commandBars;
                services.Table[typeof(IAssemblyManager)] = manager;
                services.Table[typeof(IVisibilityConfiguration)] = visibility;
                services.Table[typeof(ISubscriptionSource)] = bookmarks;
                Reflector.Browser.AssemblyBrowserTreeView tree = new Reflector.Browser.AssemblyBrowserTreeView(services);
                // The tree is registered as IAssemblyBrowser only after it exists, because it is
                // itself built from this services table.
                services.Table[typeof(IAssemblyBrowser)] = tree;
                tree.SetConfiguration(store["AssemblyBrowser"]);
                BookmarkListView list = new BookmarkListView(bookmarks, new DefaultAssemblyCache(), manager, tree, main, commandBars);
                main.Controls.Add(tree);
                main.Controls.Add(list);
                main.Show();
                // RefreshAssemblyList fills the tree from the manager so that Shop's items can be
                // made active.
                tree.RefreshAssemblyList();

                tree.ActiveItem = Method(shop, "Cart", "Banner");
                // The command runs through CommandRouter as a menu click would, and it acts on
                // whatever tree.ActiveItem is at the moment of the call.
                router.Execute("ActiveItem.ToggleBookmark");
                tree.ActiveItem = Type(shop, "Item");
                router.Execute("ActiveItem.ToggleBookmark");
                Assert.Equal(new[] { "Banner() : string", "Shop.Item" }, list.Items.Cast<ListViewItem>().Select(i => i.Text).ToArray());
                // Item is still the active item, so this third toggle removes Item and leaves only
                // Banner.
                router.Execute("ActiveItem.ToggleBookmark");
                Assert.Equal("Banner() : string", list.Items.Cast<ListViewItem>().Single().Text);
                // The store is saved inside the using block, while the panes still exist; by then
                // the BookmarkManager section must hold the remaining bookmark.
                store.Save(file);
            }

            // A new store and binder read the file back without the disposed form; the bookmark is
            // compared as the identifier string CodeIdentifier makes for Banner.
            ConfigurationStore loaded = new ConfigurationStore();
            loaded.Load(file);
            ConfigurationBinder reloaded = new ConfigurationBinder();
            reloaded.LoadFrom(loaded["BookmarkManager"]);
            Assert.Equal(new[] { new CodeIdentifier(Method(shop, "Cart", "Banner")).Identifier }, reloaded.GetSubscriptions().Cast<string>().ToArray());
        }
    }
}
