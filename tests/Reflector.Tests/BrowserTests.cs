using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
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
        private sealed class Target : ICommandTarget
        {
            public readonly List<string> Executed = new List<string>();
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
            EventHandler click = (sender, e) => router.Execute((string) ((ICommandBarButton) sender).Value);
            using (CommandBarManager manager = new CommandBarManager())
            {
                ICommandBarMenu file = manager.CommandBars.AddMenuBar("MenuBar").Items.AddMenu("File", "&File");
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

                Assert.Same(file, manager.CommandBars["File"]);
                ToolStripMenuItem fileView = (ToolStripMenuItem) manager.Controls.OfType<MenuStrip>().Single().Items[0];
                Assert.Equal("&Open Assembly...", fileView.DropDownItems[0].Text);
                MenuItem copyView = ((ContextMenu) context).MenuItems[1];
                Assert.Equal(Shortcut.CtrlC, copyView.Shortcut);

                Assert.True(manager.PerformShortcut(Keys.Control | Keys.O));
                Assert.True(manager.PerformShortcut(Keys.F5));
                copyView.PerformClick();
                Assert.Equal(new[] { "Application.OpenFile", "Application.OpenFile" }, target.Executed);

                // Unavailable: the drop-down disables the button (and its view), so the keys do nothing.
                target.Available = false;
                Assert.False(manager.PerformShortcut(Keys.Control | Keys.O));
                Assert.False(fileView.DropDownItems[0].Enabled);
                Assert.Equal(2, target.Executed.Count);
            }
        }
        // A .resources file embedded in an assembly the test builds, loaded by the metadata reader
        // and shown by the resource viewer as one row per entry: name, value, type.
        [Fact]
        public void ResourceViewerListsTheEntriesOfAResourcesFile()
        {
            string folder = Path.Combine(Path.GetTempPath(), "BrowserTests" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string resources = Path.Combine(folder, "Strings.resources");
            using (ResourceWriter writer = new ResourceWriter(resources))
            {
                writer.AddResource("Greeting", "hello");
                writer.AddResource("Answer", 42);
            }
            CompilerParameters parameters = new CompilerParameters { OutputAssembly = Path.Combine(folder, "Res.dll") };
            parameters.EmbeddedResources.Add(resources);
            Assert.False(new CSharpCodeProvider().CompileAssemblyFromSource(parameters, "class C { }").Errors.HasErrors);
            IResource resource = new AssemblyManager2().LoadFile(parameters.OutputAssembly).Resources.Cast<IResource>().Single();

            using (Form form = new Form())
            {
                ResourceViewer viewer = new ResourceViewer(new CommandBarManager2(form));
                form.Controls.Add(viewer);
                viewer.Value = resource;
                ListView list = viewer.Controls.OfType<ListView>().Single();
                string[] rows = list.Items.Cast<ListViewItem>().Select(i => string.Join("|", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))).OrderBy(r => r).ToArray();
                Assert.Equal(new[] { "Answer|42|System.Int32", "Greeting|hello|System.String" }, rows);
            }
        }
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
            assemblyManager.Resolver = new CacheResolver { Manager = assemblyManager };
            IAssembly assembly = assemblyManager.LoadFile(parameters.OutputAssembly);
            string output = Path.Combine(folder, "Source");

            ExportHelper helper = new ExportHelper(assembly, assemblyManager, new CSharp(), new TranslatorManager(new ConfigurationStore()), "4.0");
            helper.SetOutputDirectory(output);
            using (FrmExport form = new FrmExport())
            {
                form.Attach(helper);
                form.Show();
                form.Controls.OfType<Button>().Single(b => b.Text == "&Start").PerformClick();
                DateTime end = DateTime.Now.AddSeconds(60);
                do { System.Windows.Forms.Application.DoEvents(); } while (helper.IsWorking() && DateTime.Now < end);
                System.Windows.Forms.Application.DoEvents();
                // One log line per file written; a failed file would add an error line.
                string log = form.Controls.OfType<TextBox>().Single(t => t.Multiline).Text;
                Assert.Equal(new[] { "AssemblyInfo.cs", Path.Combine("Zoo", "Animal.cs"), Path.Combine("Zoo", "Cat.cs") },
                    log.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Select(line => line.Substring(output.Length + 1)));
            }
            string cat = File.ReadAllText(Path.Combine(output, "Zoo", "Cat.cs"));
            Assert.StartsWith("namespace Zoo", cat);
            Assert.Contains("public class Cat : Animal", cat);
            Assert.Contains("return times * this.Lives;", cat);
            Assert.Contains("class Animal", File.ReadAllText(Path.Combine(output, "Zoo", "Animal.cs")));
        }
    }
}
