using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: AssemblyTitle("Reflector")]
[assembly: AssemblyInformationalVersion("0.0.0.0")]
[assembly: AssemblyCopyright("Copyright © the Security project's maintainers")]
// The tests reach the internal cloning and comparison classes.
[assembly: InternalsVisibleTo("Reflector.Tests")]
