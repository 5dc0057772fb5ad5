/*
 * Tests the Options dialog and the add-in loader. The first test stacks four property pages in a
 * PropertyPageManager, edits their controls inside a FrmOptions and checks what Commit writes into
 * a ConfigurationStore and a LanguageManager. It then opens a second dialog over the same page
 * objects to show that the pages reread stored values and that Cancel restores them. The second
 * test compiles an IPackage at run time and drives it through a PluginManager. A small
 * IServiceProvider hands the package a shared log, so the order of its Load and Unload calls can
 * be checked.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.CSharp;
using Reflector.Common;
using Reflector.Documentation;
using Xunit;

namespace Reflector.Tests
{
    public class StartTests
    {
        private static T Find<T>(Control parent, string text) where T : Control
        {
            // First throws InvalidOperationException when no child control of type T has exactly
            // this text, so a renamed caption fails the test there.
            return parent.Controls.OfType<T>().First(c => c.Text == text);
        }

        /// <summary>
        /// The pages as CommandTarget orders them, shown by FrmOptions: Commit writes what the
        /// controls hold, Cancel puts the stored values back.
        /// </summary>
        [Fact]
        public void OptionsPagesApplyTheirSettingsToTheConfiguration()
        {
            ConfigurationStore store = new ConfigurationStore();
            store["AssemblyBrowser"].SetProperty("BrowserFont", "Courier New,10");
            LanguageManager languages = new LanguageManager();
            languages.RegisterLanguage(new Reflector.NS048.ILLanguage());
            languages.RegisterLanguage(new Reflector.NS048.CSharp());
            // Languages[1] is the C# language, so the language combo must start at index 1.
            languages.ActiveLanguage = languages.Languages[1];
            PropertyPageManager manager = new PropertyPageManager();
            manager.OptionsPages.Add(new ProxyPropertyPage(store));
            manager.OptionsPages.Insert(0, new AppearancePropertyPage(store, null, null, null, null));
            BrowserPropertyPage browser = new BrowserPropertyPage(store);
            manager.OptionsPages.Insert(0, browser);
            LanguagePropertyPage language = new LanguagePropertyPage(store, languages);
            manager.OptionsPages.Insert(0, language);

            using (FrmOptions options = new FrmOptions(manager.OptionsPages))
            {
                Assert.Equal(new[] { "Language", "Browser", "Appearance", "Proxy Server" }, manager.OptionsPages.Cast<IPropertyPage>().Select(p => p.Title));
                ComboBox[] combos = language.Controls.OfType<ComboBox>().ToArray();
                Assert.Equal(1, combos[0].SelectedIndex);   // the active language
                Assert.Equal(4, combos[1].SelectedIndex);   // Optimization unset reads as 4.0
                // Index 0 picks IL. Below, optimization index 0 is stored as "None", the third
                // combo's index 1 as "XML", and the spin box's 2 as Indentation "2".
                combos[0].SelectedIndex = 0;
                combos[1].SelectedIndex = 0;
                combos[2].SelectedIndex = 1;
                language.Controls.OfType<NumericUpDown>().Single().Value = 2;
                Find<CheckBox>(language, "Show PDB &symbols").Checked = false;
                Find<CheckBox>(browser, "Flatten &namespaces").Checked = true;
                // Visibility index 1 is stored as "PublicOnly".
                browser.Controls.OfType<ComboBox>().Single().SelectedIndex = 1;
                options.Commit();
            }

            IConfiguration disassembler = store["Disassembler"];
            Assert.Equal("None", disassembler.GetProperty("Optimization"));
            Assert.Equal("XML", disassembler.GetProperty("Documentation"));
            Assert.Equal("2", disassembler.GetProperty("Indentation"));
            Assert.Equal("false", disassembler.GetProperty("ShowSymbols"));
            Assert.False(disassembler.HasProperty("SaveTabsWhenICloseReflector"));   // default values are not stored
            // Commit also switches the LanguageManager's active language, not just the stored
            // setting.
            Assert.Same(languages.Languages[0], languages.ActiveLanguage);
            Assert.Equal("true", store["AssemblyBrowser"].GetProperty("FlattenNamespaces"));
            Assert.Equal("PublicOnly", store["AssemblyBrowser"].GetProperty("Visibility"));
            Assert.Equal("Courier New,10", store["AssemblyBrowser"].GetProperty("BrowserFont"));

            // A second dialog over the same pages: edits then Cancel leave the stored values.
            using (FrmOptions options = new FrmOptions(manager.OptionsPages))
            {
                // ElementAt(1) is the optimization combo. It reads 0 because the second dialog
                // shows the value the first Commit stored, "None".
                ComboBox optimization = language.Controls.OfType<ComboBox>().ElementAt(1);
                Assert.Equal(0, optimization.SelectedIndex);
                optimization.SelectedIndex = 3;
                options.Cancel();
                Assert.Equal(0, optimization.SelectedIndex);
                options.Commit();
            }
            Assert.Equal("None", disassembler.GetProperty("Optimization"));
        }

        /// <summary>
        /// An add-in built here: its package's Load gets the manager's services, it is listed
        /// under its assembly name and location, and Unload reaches the package.
        /// </summary>
        [Fact]
        public void PluginManagerLoadsAnAddInAndCallsItsPackage()
        {
            // A fresh GUID-named directory keeps the compiled add-in apart from other runs.
            string dll = Path.Combine(Path.Combine(Path.GetTempPath(), "StartTests-" + Guid.NewGuid().ToString("N")), "TestAddIn.dll");
            Directory.CreateDirectory(Path.GetDirectoryName(dll));
            string source = @"using System; using System.Collections;
public class TestPackage : Reflector.IPackage {
    IList log;
    public void Load(IServiceProvider services) { log = (IList)services.GetService(typeof(IList)); log.Add(""Load""); }
    public void Unload() { log.Add(""Unload""); }
}";
            // The add-in references only System.dll and the assembly that declares IPackage.
            CompilerParameters parameters = new CompilerParameters(new[] { "System.dll", typeof(IPackage).Assembly.Location }, dll);
            CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters, source);
            Assert.False(results.Errors.HasErrors, string.Join("\n", results.Errors.Cast<CompilerError>()));

            ArrayList log = new ArrayList();
            PluginManager plugins = new PluginManager(new Services(log));
            // Loading the add-in calls its package's Load, which fetches the log through Services
            // and adds "Load".
            plugins.Load(new[] { dll });
            Assert.Equal(new object[] { "Load" }, log.ToArray());
            IPlugin plugin = plugins.GetPlugins().Single();
            // The name is the compiled assembly's name, taken from the output file TestAddIn.dll.
            Assert.Equal("TestAddIn", plugin.Name);
            Assert.Equal(dll, plugin.Location);

            // Unload removes the plugin from the list and calls the package's Unload, which adds
            // the second log entry.
            plugins.Unload(plugin);
            Assert.Empty(plugins.GetPlugins());
            Assert.Equal(new object[] { "Load", "Unload" }, log.ToArray());
        }

        /// <summary>
        /// Serves the log for IList only; any other type gets null.
        /// </summary>
        private sealed class Services : IServiceProvider
        {
            private readonly IList log;

            public Services(IList log)
            {
                this.log = log;
            }

            public object GetService(Type serviceType)
            {
                return serviceType == typeof(IList) ? this.log : null;
            }
        }
    }
}
