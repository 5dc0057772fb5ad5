/*
 * Resolves assembly references to file paths by scanning a list of directories for .dll and .exe
 * files whose metadata declares the same assembly, and lists every assembly found there.
 * QueryLocation tries the hint directory first, then every configured directory at any depth, and
 * finally asks the runtime to load the assembly. Candidate files come from GetFiles, which
 * recurses through GetFilesFromSingleDirectory. Each candidate is confirmed by MatchesAssembly,
 * which reads its metadata. The Directories collection is the shared state, read at call time by
 * both lookups and the Assemblies enumeration, so edits take effect on the next query.
 */
using System;

using Reflector.CodeModel;

namespace Reflector.Metadata
{
    using System.Collections;
    using System.Globalization;
    using IO = System.IO;

    class ASPNetAssemblyCache : IAssemblyCache
    {
        DirectoryCollection directories;
        /// <summary>
        /// A live view over this cache, so it always reflects the current directory list rather
        /// than a snapshot.
        /// </summary>
        AssemblyLocationList assemblies;

        public ASPNetAssemblyCache()
        {
            this.assemblies = new AssemblyLocationList(this);
            this.directories = new DirectoryCollection();
        }

        /// <summary>
        /// Returns true only when the file has metadata, declares its own assembly, and that
        /// assembly equals the reference. An InvalidOperationException from reading the file counts
        /// as no match rather than an error.
        /// </summary>
        internal bool MatchesAssembly(string fileName, IAssemblyReference assemblyReference)
        {
            try
            {
                MetadataModule metadataModule = new MetadataModule(assemblyReference.Context.Assembly.AssemblyManager, null, fileName);
                if (metadataModule.HasMetadata() && metadataModule.GetSelfAssemblyReference() != null)
                {
                    if (assemblyReference.Equals(metadataModule.GetSelfAssemblyReference()))
                    {
                        return true;
                    }
                }
            }
            catch (InvalidOperationException)
            {
            }

            return false;
        }

        private string[] GetFiles(string name, int subdirectoryLevel)
        {
            return GetFiles(name, directories, subdirectoryLevel);
        }

        /// <summary>
        /// For each path, the .dll matches are added before the .exe matches, so that order decides
        /// which candidate QueryLocation tests first. Passing "*" as the name collects every .dll
        /// and .exe.
        /// </summary>
        private string[] GetFiles(string name, IEnumerable paths, int subdirectoryLevel)
        {
            ArrayList arrayList = new ArrayList();

            foreach (string path in paths)
            {
                arrayList.AddRange(GetFilesFromSingleDirectory(name + ".dll", path, subdirectoryLevel));
                arrayList.AddRange(GetFilesFromSingleDirectory(name + ".exe", path, subdirectoryLevel));
            }

            string[] strings = new string[arrayList.Count];
            arrayList.CopyTo(strings, 0);
            return strings;
        }

        /// <summary>
        /// The subdirectoryLevel is a remaining depth: 0 lists only this directory, 1 adds its
        /// immediate subdirectories, and int.MaxValue is effectively unlimited.
        /// </summary>
        private string[] GetFilesFromSingleDirectory(string pattern, string path, int subdirectoryLevel)
        {
            string expandedPath = EnvironmentVariableExpander.ExpandEnvironmentVariables(path);

            string frameworkPath = EnvironmentVariableExpander.ExpandEnvironmentVariables(@"%SystemRoot%\Microsoft.net\Framework");
            // A "Temporary ASP.NET Files" folder under the framework directory is skipped
            // entirely, compared case-insensitively. It yields no files and no recursion.
            if (expandedPath.ToLower(CultureInfo.InvariantCulture).StartsWith(frameworkPath.ToLower(CultureInfo.InvariantCulture)))
            {
                string excludePath = @"Temporary ASP.NET Files";
                if (expandedPath.ToLower(CultureInfo.InvariantCulture).EndsWith(excludePath.ToLower(CultureInfo.InvariantCulture)))
                {
                    return new string[0];
                }
            }

            ArrayList arrayList = new ArrayList(0);

            try
            {
                // Only the files directly inside System Volume Information are skipped here.
                if (expandedPath != Environment.ExpandEnvironmentVariables(@"%SystemDrive%\System Volume Information"))
                {
                    foreach (string file in IO.Directory.GetFiles(expandedPath, pattern))
                    {
                        // Maps the expanded prefix back to the caller's form, so results keep any
                        // environment variables written in the configured path.
                        string s = file.Replace(expandedPath, path);
                        arrayList.Add(s);
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (IO.DirectoryNotFoundException)
            {
            }
            catch (IO.IOException)
            {
            }
            catch (ArgumentException)
            {
            }
            catch (NotSupportedException)
            {
            }

            // A separate try lets a failure to list files still allow the subdirectory walk, and
            // the reverse. Each caught exception just contributes nothing.
            try
            {
                if (subdirectoryLevel > 0)
                {
                    foreach (string directory in IO.Directory.GetDirectories(expandedPath))
                    {
                        string s = directory.Replace(expandedPath, path);
                        // Recurses with the unexpanded subdirectory path and one less level. For
                        // example, a level of 2 reaches grandchildren and no deeper.
                        arrayList.AddRange(GetFilesFromSingleDirectory(pattern, s, subdirectoryLevel - 1));
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (IO.DirectoryNotFoundException)
            {
            }
            catch (IO.IOException)
            {
            }
            catch (ArgumentException)
            {
            }
            catch (NotSupportedException)
            {
            }

            string[] strings = new string[arrayList.Count];
            arrayList.CopyTo(strings, 0);
            return strings;
        }

        /// <summary>
        /// The search order is: hint\Name.dll, then .dll or .exe in the hint directory and its
        /// immediate subdirectories, then all configured directories at any depth, then the runtime
        /// loader. A null or empty hint skips the first two steps.
        /// </summary>
        public string QueryLocation(IAssemblyReference assemblyReference, string hintDirectory)
        {
            string s;

            if (hintDirectory != null && hintDirectory.Length > 0)
            {
                s = System.IO.Path.Combine(hintDirectory, assemblyReference.Name + ".dll");
                // Existence is checked on the expanded path before the more expensive metadata
                // comparison.
                if (IO.File.Exists(EnvironmentVariableExpander.ExpandEnvironmentVariables(s)))
                {
                    if (MatchesAssembly(s, assemblyReference))
                    {
                        return s;
                    }
                }

                s = this.QueryLocation(assemblyReference, new string[] { hintDirectory }, 1);
                if (s != null)
                {
                    return s;
                }
            }

            s = this.QueryLocation(assemblyReference, this.directories, int.MaxValue);

            if (s != null)
            {
                return s;
            }

            string location = null;

            try
            {
                // The fallback loads the assembly by its display string. Only
                // FileNotFoundException is caught, and then null is returned. Other load failures
                // propagate to the caller.
                location = System.Reflection.Assembly.Load(assemblyReference.ToString()).Location;
            }
            catch (IO.FileNotFoundException)
            {
            }

            return location;
        }

        /// <summary>
        /// Returns the first file whose metadata matches, in the order GetFiles produced, or null
        /// if none matches.
        /// </summary>
        internal string QueryLocation(IAssemblyReference assemblyReference, IEnumerable paths, int subDirectoryLevel)
        {
            string[] files = this.GetFiles(assemblyReference.Name, paths, subDirectoryLevel);

            for (int index = 0; index < files.Length; index++)
            {
                if (this.MatchesAssembly(files[index], assemblyReference))
                {
                    return files[index];
                }
            }

            return null;
        }

        public IAssemblyLocationCollection Assemblies
        {
            get { return this.assemblies; }    
        }

        public IStringCollection Directories
        {
            get { return this.directories; }    
        }

        /// <summary>
        /// A plain ArrayList wrapper. It accepts duplicates, so a directory added twice is scanned
        /// twice. Contains and Remove compare strings exactly, with case significant.
        /// </summary>
        class DirectoryCollection : IStringCollection
        {
            private ArrayList items = new ArrayList(0);
            public void Add(string value) { this.items.Add(value); }
            public void AddRange(ICollection c) { this.items.AddRange(c); }
            public void Clear() { this.items.Clear(); }
            public bool Contains(string value) { return this.items.Contains(value); }
            public void CopyTo(Array array, int index) { this.items.CopyTo(array, index); }
            public IEnumerator GetEnumerator() { return this.items.GetEnumerator(); }
            public int IndexOf(string value) { return this.items.IndexOf(value); }
            public void Insert(int index, string value) { this.items.Insert(index, value); }
            public void Remove(string value) { this.items.Remove(value); }
            public void RemoveAt(int index) { this.items.RemoveAt(index); }
            public int Count { get { return this.items.Count; } }
            public bool IsSynchronized { get { return this.items.IsSynchronized; } }
            public string this[int index] { get { return (string) this.items[index]; } set { this.items[index] = value; }  }
            public object SyncRoot { get { return this.items.SyncRoot; } }
        }

        /// <summary>
        /// Nothing is cached. Count, the indexer and CopyTo each rescan every directory and reread
        /// metadata, so indexing in a loop costs a full scan per element, and results can shift
        /// between calls if files change.
        /// </summary>
        class AssemblyLocationList : IAssemblyLocationCollection
        {
            private ASPNetAssemblyCache owner;

            public AssemblyLocationList(ASPNetAssemblyCache owner)
            {
                this.owner = owner;
            }

            public void CopyTo(Array array, int index)
            {
                this.AsArray().CopyTo(array, index);
            }

            public IEnumerator GetEnumerator()
            {
                // Enumerates every .dll and .exe under all directories at any depth. Metadata is
                // read lazily as MoveNext advances.
                return new AssemblyLocationEnumerator(this.owner.GetFiles("*", int.MaxValue));
            }

            private IAssemblyLocation[] AsArray()
            {
                ArrayList arrayList = new ArrayList(0);
                foreach (IAssemblyLocation assemblyLocation in this)
                {
                    arrayList.Add(assemblyLocation);
                }

                IAssemblyLocation[] assemblyLocations = new IAssemblyLocation[arrayList.Count];
                arrayList.CopyTo(assemblyLocations, 0);
                return assemblyLocations;
            }

            public int Count
            {
                get { return this.AsArray().Length; }
            }

            public bool IsSynchronized
            {
                // The view offers no synchronization, and SyncRoot returns null.
                get { return false; }
            }

            public IAssemblyLocation this[int index]
            {
                get { return this.AsArray()[index]; }
            }

            public object SyncRoot
            {
                get { return null; }
            }

            /// <summary>
            /// Walks a fixed array of file names and yields only those that are valid assemblies.
            /// </summary>
            class AssemblyLocationEnumerator : IEnumerator
            {
                private string[] fileNames;
                private int index;
                private object current;

                public AssemblyLocationEnumerator(string[] fileNames)
                {
                    this.fileNames = fileNames;
                    this.Reset();
                }

                public bool MoveNext()
                {
                    // The index is advanced before reading, and it starts at -1. With 3 files, the
                    // loop reads indices 0, 1 and 2, then stops. Files without metadata, without
                    // an assembly declaration, or that throw InvalidOperationException are skipped
                    // silently.
                    while (this.index < this.fileNames.Length - 1)
                    {
                        this.current = null;
                        this.index += 1;

                        try
                        {
                            string fileName = this.fileNames[this.index];
                            // No assembly manager is passed here, unlike in MatchesAssembly.
                            MetadataModule metadataModule = new MetadataModule(null, null, fileName);
                            if (metadataModule.HasMetadata() && metadataModule.GetSelfAssemblyReference() != null)
                            {
                                // Pairs the declared assembly reference with the file it came
                                // from.
                                this.current = new AssemblyReference2(metadataModule.GetSelfAssemblyReference(), metadataModule.Location);
                                return true;
                            }
                        }
                        catch (InvalidOperationException)
                        {
                        }
                    }

                    return false;
                }

                public void Reset()
                {
                    // Returning to -1 makes the next MoveNext read element 0, and Current is null
                    // until then.
                    this.index = -1;
                    this.current = null;
                }

                public object Current
                {
                    get { return this.current; }
                }
            }
        }
    }
}
