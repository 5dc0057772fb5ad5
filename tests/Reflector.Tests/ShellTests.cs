/*
 * Tests for the shell's plumbing: the About form's labels, the string table, a
 * ConfigurationStore's round trip through a file and a stream, the named assembly lists an
 * AssemblyCollection keeps in a store, and CommandTarget's command-line parsing. Stores and lists
 * are checked by saving, loading into a new instance and comparing the two. These tests therefore
 * depend on Save and Load agreeing with each other. Files go under fresh temporary directories
 * from TempPath. The command-line test compiles a small program at run time and runs it under
 * mono.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.CSharp;
using Reflector.Common;
using Reflector.Documentation;
using Xunit;

namespace Reflector.Tests
{
    public class ShellTests
    {
        private static string TempPath(string name)
        {
            // Each call makes a new GUID-named directory under the temp path, so no two calls
            // share a directory. A wildcard over one of them can match only the file the test
            // wrote there.
            return Path.Combine(Path.Combine(Path.GetTempPath(), "ShellTests-" + Guid.NewGuid().ToString("N")), name);
        }

        [Fact]
        public void AboutShowsTitleVersionAndCopyright()
        {
            using (FrmAbout about = new FrmAbout())
            {
                // Show raises the form's Load event, so the assertions also cover label texts set
                // while the form loads.
                about.Show();
                // Texts are compared whole, so each expected string must match one label's text
                // exactly.
                string[] texts = about.Controls.OfType<System.Windows.Forms.Label>().Select(label => label.Text).ToArray();
                Assert.Contains("Reflector, Version 0.0.0.0", texts);
                Assert.Contains("Copyright \u00a9 the Security project's maintainers", texts);
            }
        }

        // The file dialogs' filter must be in the "name|pattern" form that OpenFileDialog accepts.
        [Fact]
        public void StringTableHoldsTheTextsTheProgramReads()
        {
            Assert.Equal("Reflector", StringTable.GetString("ApplicationName"));
            using (System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog())
            {
                // OpenFileDialog.Filter throws ArgumentException for a badly formed filter, so
                // this assignment alone checks the form before the text is compared.
                dialog.Filter = StringTable.GetString("AssemblyFilter");
                Assert.Equal("Assemblies (*.dll;*.exe)|*.dll;*.exe|All files (*.*)|*.*", dialog.Filter);
            }
        }

        [Fact]
        public void ConfigurationFileRoundTrip()
        {
            string file = TempPath("Reflector.cfg");
            ConfigurationStore store = new ConfigurationStore();
            store["Disassembler"].SetProperty("Indentation", "2");
            store["AssemblyBrowser"].SetProperty("Filter", "a=b \"c\"");
            store["AssemblyCache"].SetProperty("0", @"%SystemRoot%\Microsoft.net");
            // The three-argument overload is given the empty string twice; the asserts below show
            // that this stores nothing and writes no [ProxyServer] section.
            store["ProxyServer"].SetProperty("User", string.Empty, string.Empty);
            store.Save(file);

            ConfigurationStore loaded = new ConfigurationStore();
            loaded.Load(file);
            Assert.Equal("2", loaded["Disassembler"].GetProperty("Indentation"));
            Assert.Equal("a=b \"c\"", loaded["AssemblyBrowser"].GetProperty("Filter"));
            Assert.Equal(@"%SystemRoot%\Microsoft.net", loaded["AssemblyCache"].GetProperty("0"));
            Assert.False(loaded["ProxyServer"].HasProperty("User"));
            Assert.DoesNotContain("[ProxyServer]", File.ReadAllText(file));
            // Comparing the whole text of both stores checks that loading adds, drops or reorders
            // nothing the individual asserts miss.
            Assert.Equal(store.ToString(), loaded.ToString());

            // A file of an earlier version names the assembly lists' section AssemblyLoader.
            ConfigurationStore old = new ConfigurationStore();
            // The stream is read with the same Load logic as a file, so the old layout can be
            // given inline.
            old.Load(new MemoryStream(System.Text.Encoding.UTF8.GetBytes("[AssemblyLoader]\r\n0=\"a.dll\"\r\n\r\n[Disassembler]\r\nIndentation=\"8\"\r\n")));
            // The section written as AssemblyLoader is read back under the name AssemblyManager.
            Assert.Equal("a.dll", old["AssemblyManager"].GetProperty("0"));
            Assert.Equal("8", old["Disassembler"].GetProperty("Indentation"));
        }

        [Fact]
        public void AssemblyListLoadSwitchSaveAndImport()
        {
            ConfigurationStore store = new ConfigurationStore();
            AssemblyCollection lists = new AssemblyCollection();
            lists.Load(store);
            // A collection loaded from an empty store still has an active list: the default one,
            // whose Name is empty.
            Assert.Equal(string.Empty, lists.GetActiveList().Name);
            lists.GetActiveList().GetLocations().Add("a.dll");
            NamedStringList tools = new NamedStringList { Name = "Tools" };
            tools.GetLocations().AddRange(new[] { "t1.dll", "t2.dll" });
            lists.Add(tools);
            // Save records the selection along with the lists, which is why the reloaded
            // collection comes back with Tools active.
            lists.SetSelected(tools);
            lists.Save(store);

            AssemblyCollection loaded = new AssemblyCollection();
            loaded.Load(store);
            Assert.Equal("Tools", loaded.GetActiveList().Name);
            Assert.Equal(new[] { "t1.dll", "t2.dll" }, loaded.GetActiveList().GetLocations());

            // Switch back to the default list and drop Tools: nothing of it stays in the file.
            NamedStringList first = loaded.Cast<NamedStringList>().First();
            // Clear then Add keeps only the default list, so the next Save must remove Tools'
            // entries from the store, not merge with them.
            loaded.Clear();
            loaded.Add(first);
            loaded.SetSelected(first);
            loaded.Save(store);
            AssemblyCollection switched = new AssemblyCollection();
            switched.Load(store);
            Assert.Equal(string.Empty, switched.GetActiveList().Name);
            Assert.Equal(new[] { "a.dll" }, switched.GetActiveList().GetLocations());
            // The store's text no longer holds t1.dll, so Save replaced the section's contents
            // rather than adding to them.
            Assert.DoesNotContain("t1.dll", store.ToString());

            // A list file imported twice (the second time by wildcard) replaces itself and
            // becomes the active list.
            string listFile = TempPath("Framework.reflector");
            // The list file is made the same way the program saves lists: a collection whose
            // default list holds x.dll is saved into its own store, and that store is written to
            // disk.
            ConfigurationStore fileStore = new ConfigurationStore();
            AssemblyCollection fileLists = new AssemblyCollection();
            fileLists.Load(fileStore);
            fileLists.GetActiveList().GetLocations().Add("x.dll");
            fileLists.Save(fileStore);
            fileStore.Save(listFile);
            switched.Import(listFile);
            // The wildcard sits in listFile's own GUID directory, so it matches only
            // Framework.reflector and imports that file a second time.
            switched.Import(Path.Combine(Path.GetDirectoryName(listFile), "*.reflector"));
            // Two lists: the default one and Framework. Had the second import added a copy instead
            // of replacing the first, the count would be three.
            Assert.Equal(2, switched.Cast<NamedStringList>().Count());
            // The imported list is named after the file without its extension: Framework.reflector
            // gives Framework.
            Assert.Equal("Framework", switched.GetActiveList().Name);
            Assert.Equal(new[] { "x.dll" }, switched.GetActiveList().GetLocations());
        }

        /// <summary>
        /// CommandTarget reads Environment.GetCommandLineArgs, so a child process given the command
        /// line calls its GetArguments/GetArgument and prints what they return.
        /// </summary>
        [Fact]
        public void CommandLineParsing()
        {
            string exe = TempPath("args.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(exe));
            // The assembly's location is spliced into a verbatim string of the child's source, so
            // backslashes in the path need no escaping. GetUninitializedObject builds a
            // CommandTarget without running any constructor, and the non-public methods are
            // reached by reflection. So the child needs no reference to the Reflector assembly.
            string source = @"using System; using System.Reflection; using System.Runtime.Serialization;
class Program {
    static void Main() {
        Type type = Assembly.LoadFrom(@""" + typeof(ConfigurationStore).Assembly.Location + @""").GetType(""Reflector.Common.CommandTarget"", true);
        object target = FormatterServices.GetUninitializedObject(type);
        MethodInfo many = type.GetMethod(""GetArguments"", BindingFlags.Instance | BindingFlags.NonPublic);
        MethodInfo one = type.GetMethod(""GetArgument"", BindingFlags.Instance | BindingFlags.NonPublic);
        foreach (string option in new string[] { ""select"", ""fontname"", ""help"", ""configuration"", """" }) {
            string[] values = (string[])many.Invoke(target, new object[] { option });
            Console.WriteLine(option + ""="" + (values == null ? ""null"" : string.Join(""|"", values)));
        }
        foreach (string option in new string[] { ""fontname"", ""select"" }) {
            try { Console.WriteLine(option + "":"" + one.Invoke(target, new object[] { option })); }
            catch (TargetInvocationException e) { Console.WriteLine(option + "":"" + e.InnerException.GetType().Name); }
        }
    }
}";
            CompilerParameters parameters = new CompilerParameters { GenerateExecutable = true, OutputAssembly = exe };
            CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters, source);
            // On failure the message lists every compiler error.
            Assert.False(results.Errors.HasErrors, string.Join("\n", results.Errors.Cast<CompilerError>()));

            // Trace of the arguments: /sel:A and -select:B both feed select; /FontName:Courier:New
            // keeps everything after its first colon; lib.dll is a bare argument; /? means help.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + exe + "\" /sel:A -select:B /FontName:Courier:New lib.dll /?")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            string output;
            using (Process process = Process.Start(start))
            {
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // output pipe.
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }
            // Empty lines are dropped and a trailing '\r' is trimmed, so the comparison holds for
            // either line ending.
            Assert.Equal(new[]
            {
                "select=A|B",            // "sel" is a prefix of "select"; '-' works like '/'
                "fontname=Courier:New",  // the name is lower-cased, the value runs from the first colon
                "help=",                 // "/?" stands for /help
                "configuration=null",
                "=lib.dll",              // bare arguments answer the empty option only
                "fontname:Courier:New",
                "select:InvalidOperationException" // a single option given twice
            }, output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(line => line.TrimEnd('\r')));
        }
    }
}
