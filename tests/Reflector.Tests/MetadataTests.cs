/*
 * Builds two small assemblies with the CodeDOM C# compiler and checks that AssemblyManager2 reads
 * them into the expected code model: types, members, IL, exception handlers, attributes and
 * resources. Folder runs Build on first use, so every test shares one temporary folder holding
 * Lib.dll, Sample.dll, data.txt and an empty Sample.pdb. CheckSample holds the assertions common
 * to a freshly loaded file and to one that was saved and loaded again, which is how the save test
 * proves a round trip. References resolve through CacheResolver, which loads the file the cache
 * locates into the same manager.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using Microsoft.CSharp;
using Reflector.CodeModel;
using Reflector.CodeModel.Memory;
using Reflector.Metadata;
using Xunit;

namespace Reflector.Tests
{
    public class MetadataTests
    {
        /// <summary>
        /// Lib.Base declares the virtual Value that Sample.Calc overrides, so Calc has a base type
        /// that lives in another assembly and can only be reached through a reference.
        /// </summary>
        private const string LibSource = "namespace Lib { public class Base { public virtual int Value() { return 1; } } }";

        /// <summary>
        /// Each member exercises one part of the reader: a string-argument attribute on the type,
        /// an attribute on a method, a field, a read-only property, a static method with short IL,
        /// and a try/finally that calls Add.
        /// </summary>
        private const string SampleSource = @"
namespace Sample {
    [System.Obsolete(""old"")]
    public class Calc : Lib.Base {
        public int Count;
        [System.CLSCompliant(true)]
        public static int Add(int a, int b) { return a + b; }
        public string Name { get { return null; } }
        public override int Value() { try { return Add(Count, 2); } finally { Count = 0; } }
    }
}";

        /// <summary>
        /// The build is deferred until a test first reads Folder.Value, and every later read
        /// returns the same folder; Lazy's default thread-safe mode runs Build at most once even if
        /// tests start in parallel.
        /// </summary>
        private static readonly Lazy<string> Folder = new Lazy<string>(Build);

        // Compiles Lib.dll and Sample.dll (which references Lib and embeds data.txt) into a fresh folder.
        private static string Build()
        {
            // The GUID suffix gives each run its own folder, so files left by an earlier run or
            // another process are never reused.
            string folder = Path.Combine(Path.GetTempPath(), "MetadataTests" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string data = Path.Combine(folder, "data.txt");
            File.WriteAllText(data, "hello");
            Compile(LibSource, Path.Combine(folder, "Lib.dll"));
            // Lib.dll is compiled first because Sample.dll references it by path; data.txt is
            // embedded into Sample.dll as a resource named after the file.
            Compile(SampleSource, Path.Combine(folder, "Sample.dll"), Path.Combine(folder, "Lib.dll"), data);
            // An empty symbol file is placed beside Sample.dll; CheckSample's assertion on local
            // names is written to hold with it there.
            File.WriteAllText(Path.Combine(folder, "Sample.pdb"), "");
            return folder;
        }

        private static void Compile(string source, string output, string reference = null, string resource = null)
        {
            // /optimize+ keeps Add down to the four instructions CheckSample expects; an
            // unoptimized build inserts extra instructions such as nop.
            CompilerParameters parameters = new CompilerParameters { OutputAssembly = output, CompilerOptions = "/optimize+" };
            if (reference != null) parameters.ReferencedAssemblies.Add(reference);
            if (resource != null) parameters.EmbeddedResources.Add(resource);
            CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters, source);
            // The compiler's errors are joined into the assertion message, so a failed build shows
            // their text rather than only a false result.
            Assert.False(results.Errors.HasErrors, string.Join("\n", results.Errors.Cast<CompilerError>()));
        }

        /// <summary>
        /// Asks DefaultAssemblyCache for a file location relative to localPath and loads that file
        /// through Manager, so a resolved assembly joins the same manager's list; a null location
        /// yields null and the reference stays unresolved. Manager must be assigned before the
        /// first resolve.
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
        /// Single throws if the first module has no type with that namespace and name, or more than
        /// one, so a missing or duplicated type fails the test at the lookup.
        /// </summary>
        private static ITypeDeclaration FindType(IAssembly assembly, string ns, string name) =>
            assembly.Modules[0].Types.Cast<ITypeDeclaration>().Single(t => t.Namespace == ns && t.Name == name);

        /// <summary>
        /// Matching by name alone requires exactly one method of that name; an overload would make
        /// Single throw.
        /// </summary>
        private static IMethodDeclaration FindMethod(ITypeDeclaration type, string name) =>
            type.Methods.Cast<IMethodDeclaration>().Single(m => m.Name == name);

        /// <summary>
        /// Everything asserted here must survive SaveFile and a reload. Status is null or empty
        /// when the reader reported no error, and it is passed as the message so a failure shows
        /// the reader's text.
        /// </summary>
        private static void CheckSample(IAssembly assembly)
        {
            Assert.True(string.IsNullOrEmpty(assembly.Status), assembly.Status);
            Assert.Equal("Sample", assembly.Name);
            ITypeDeclaration calc = FindType(assembly, "Sample", "Calc");
            Assert.Equal("Base", calc.BaseType.Name);
            // Type-valued properties come back as a general type and are cast to ITypeReference to
            // read the simple name, such as Int32 rather than System.Int32.
            Assert.Equal("Int32", ((ITypeReference) calc.Fields.Cast<IFieldDeclaration>().Single(f => f.Name == "Count").FieldType).Name);
            Assert.Equal("String", ((ITypeReference) calc.Properties.Cast<IPropertyDeclaration>().Single().PropertyType).Name);

            IMethodDeclaration add = FindMethod(calc, "Add");
            Assert.True(add.Static);
            Assert.Equal(new[] { "a:Int32", "b:Int32" }, add.Parameters.Cast<IParameterDeclaration>().Select(p => p.Name + ":" + ((ITypeReference) p.ParameterType).Name));
            Assert.Equal("Int32", ((ITypeReference) add.ReturnType.Type).Name);
            // ldarg.0, ldarg.1, add, ret
            Assert.Equal(new[] { 0x02, 0x03, 0x58, 0x2A }, ((IMethodBody) add.Body).Instructions.Cast<IInstruction>().Select(i => i.Code));
            // Value compiles to a protected block with one finally handler, and its IL must call
            // Add, seen as an instruction whose operand is an IMethodReference.
            IMethodBody value = (IMethodBody) FindMethod(calc, "Value").Body;
            Assert.Equal(ExceptionHandlerType.Finally, value.ExceptionHandlers.Cast<IExceptionHandler>().Single().Type);
            Assert.Contains(value.Instructions.Cast<IInstruction>(), i => i.Value is IMethodReference m && m.Name == "Add");
            // Sample.pdb is beside the built file: its symbols are read through COM, which Mono lacks, so the names stay generated.
            Assert.NotEmpty(value.LocalVariables.Cast<IVariableDeclaration>().Single().Name);

            // Single requires exactly one attribute on Calc, so the CLSCompliant attribute of Add
            // must stay on the method and not be attached to the type.
            ICustomAttribute obsolete = calc.Attributes.Cast<ICustomAttribute>().Single();
            Assert.Equal("ObsoleteAttribute", ((ITypeReference) obsolete.Constructor.DeclaringType).Name);
            Assert.Equal("old", ((ILiteralExpression) obsolete.Arguments[0]).Value);

            // data.txt is the only manifest resource; its bytes are decoded as ASCII to compare
            // with the text Build wrote.
            IEmbeddedResource resource = (IEmbeddedResource) assembly.Resources.Cast<IResource>().Single();
            Assert.Equal("data.txt", resource.Name);
            Assert.Equal("hello", System.Text.Encoding.ASCII.GetString(resource.Value));
        }

        [Fact]
        public void LoadsBuiltAssemblyAndResolvesItsReference()
        {
            // The resolver is wired to this same manager and symbols are turned on before loading,
            // so anything resolved later joins this manager's list.
            AssemblyManager2 manager = new AssemblyManager2();
            manager.Resolver = new CacheResolver { Manager = manager };
            manager.Symbols = true;
            IAssembly sample = manager.LoadFile(Path.Combine(Folder.Value, "Sample.dll"));
            CheckSample(sample);

            // Resolve follows Calc's base type reference into Lib.dll through CacheResolver; the
            // declaration it returns must carry Base's Value method.
            ITypeDeclaration baseType = FindType(sample, "Sample", "Calc").BaseType.Resolve();
            Assert.NotNull(baseType);
            Assert.Equal("Value", FindMethod(baseType, "Value").Name);
            // Sample plus the Lib.dll that the resolver loaded make two entries in the manager.
            Assert.Equal(2, manager.Assemblies.Count);

            // Unloading Sample removes only that entry; Lib.dll stays as a separate assembly in
            // the list.
            manager.Unload(sample);
            Assert.Single(manager.Assemblies);
        }

        [Fact]
        public void LoadsFrameworkAssembly()
        {
            // Loads the running runtime's own core library, a large real assembly rather than one
            // built by the test.
            IAssembly corlib = new AssemblyManager2().LoadFile(typeof(object).Assembly.Location);
            Assert.True(string.IsNullOrEmpty(corlib.Status), corlib.Status);
            Assert.Equal("mscorlib", corlib.Name);
            ITypeDeclaration str = FindType(corlib, "System", "String");
            Assert.Equal("Object", str.BaseType.Name);
            // Concat has many overloads, so Contains with a two-parameter test is used instead of
            // Single.
            Assert.Contains(str.Methods.Cast<IMethodDeclaration>(), m => m.Name == "Concat" && m.Parameters.Count == 2);
        }

        // A reference to mscorlib, as the assembly manager hands it to the cache, resolves to
        // the running runtime's own file.
        [Fact]
        public void ReferenceToMscorlibResolvesFromTheRuntime()
        {
            // No resolver is set; the mscorlib reference is read straight from the first module's
            // reference table and handed to the cache with the test folder as the local path.
            IAssembly sample = new AssemblyManager2().LoadFile(Path.Combine(Folder.Value, "Sample.dll"));
            IAssemblyReference corlib = sample.Modules[0].AssemblyReferences.Cast<IAssemblyReference>().Single(r => r.Name == "mscorlib");
            Assert.Equal(typeof(object).Assembly.Location, new DefaultAssemblyCache().QueryLocation(corlib, Folder.Value));
        }

        [Fact]
        public void FileThatIsNotAnAssemblyGivesError()
        {
            string file = Path.Combine(Folder.Value, "data.txt");
            // data.txt holds only a few text bytes, so the reader stops at the first header check
            // and reports the failure in Status instead of throwing.
            IAssembly assembly = new AssemblyManager2().LoadFile(file);
            Assert.Equal("Invalid DOS header.", assembly.Status);
        }

        [Fact]
        public void SavedFileLoadsAgainWithSameTypes()
        {
            AssemblyManager2 manager = new AssemblyManager2();
            // Loaded without a resolver, changed by adding an unmanaged resource, then written to
            // a subfolder so the saved copy cannot be confused with the original.
            IAssembly sample = manager.LoadFile(Path.Combine(Folder.Value, "Sample.dll"));
            // A named resource: its type and name are strings, not IDs.
            sample.Modules[0].UnmanagedResources.Add(new UnmanagedResource { Type = "DATA", Name = "NAMED", Language = 1033, Value = new byte[] { 1, 2, 3 } });
            string copy = Path.Combine(Folder.Value, "copy", "Sample.dll");
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            // SaveFile writes the in-memory model, including the added resource, to the new path.
            manager.SaveFile(sample, copy);

            // A fresh manager reloads the copy, so nothing cached from the first load can satisfy
            // the checks.
            IAssembly reloaded = new AssemblyManager2().LoadFile(copy);
            CheckSample(reloaded);
            // Assert.Equal compares the sequences element by element, so the type order must match
            // as well as the set.
            Assert.Equal(
                sample.Modules[0].Types.Cast<ITypeDeclaration>().Select(t => t.Namespace + "." + t.Name),
                reloaded.Modules[0].Types.Cast<ITypeDeclaration>().Select(t => t.Namespace + "." + t.Name));
            // The compiler gave Sample.dll a version resource, which the saved file keeps with the named one.
            Assert.Equal(
                sample.Modules[0].UnmanagedResources.Cast<IUnmanagedResource>().Select(r => r.Type + "/" + r.Name + "/" + r.Language + ":" + BitConverter.ToString(r.Value)),
                reloaded.Modules[0].UnmanagedResources.Cast<IUnmanagedResource>().Select(r => r.Type + "/" + r.Name + "/" + r.Language + ":" + BitConverter.ToString(r.Value)));

            // The runtime looks attributes up by their parent in the sorted table: Calc is
            // TypeDef row 2 and Add MethodDef row 2, and each keeps its own attribute.
            File.Copy(Path.Combine(Folder.Value, "Lib.dll"), Path.Combine(Path.GetDirectoryName(copy), "Lib.dll"), true);
            // Assembly.LoadFrom has the CLR itself read the saved file; Lib.dll was copied beside
            // it so Calc's base type can load.
            Type calc = System.Reflection.Assembly.LoadFrom(copy).GetType("Sample.Calc");
            Assert.Single(calc.GetCustomAttributes(typeof(ObsoleteAttribute), false));
            Assert.Single(calc.GetMethod("Add").GetCustomAttributes(typeof(CLSCompliantAttribute), false));
        }
    }
}
