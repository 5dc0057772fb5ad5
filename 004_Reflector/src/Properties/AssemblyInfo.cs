using System.Runtime.CompilerServices;

// The tests reach the internal cloning and comparison classes.
[assembly: InternalsVisibleTo("Reflector.Tests")]
