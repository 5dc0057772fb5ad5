/*
 * COM interop declarations for assembly names and the global assembly cache, with flags and
 * structures passed across the boundary. Each imported interface is bound by its GUID, and
 * PreserveSig makes every method return the native status code as an int rather than throw.
 * Callers must check that code themselves. Struct field order and string marshalling define the
 * native layout. IResolver maps an assembly name and processor architecture to a location and
 * lists known assemblies.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text;
using System.Collections;

namespace Reflector.NS040
{
    [Flags]
    internal enum ASM_CACHE_FLAGS
    {
        ASM_CACHE_GAC = 2
    }

    /// <summary>
    /// COM calls methods by their position in the interface, so the declaration order here must not
    /// change, and no method may be inserted or removed.
    /// </summary>
    [ComImport, Guid("CD193BC0-B4BC-11d2-9833-00C04FC31D2E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IAssemblyName
    {
        [PreserveSig]
        int SetProperty(int PropertyId, IntPtr pvProperty, int cbProperty);
        [PreserveSig]
        int GetProperty(int PropertyId, IntPtr pvProperty, ref int pcbProperty);
        [PreserveSig]
        int Finalize();
        /// <summary>
        /// The buffer length is passed by ref, so the caller sizes the StringBuilder and reads back
        /// the length.
        /// </summary>
        [PreserveSig]
        int GetDisplayName(StringBuilder pDisplayName, ref int pccDisplayName, AssemblyDisplayFlags displayFlags);
        [PreserveSig]
        int BindToObject(ref Guid guid, object obj1, object obj2, string string1, long llFlags, IntPtr pvReserved, int cbReserved, out IntPtr ppv);
        [PreserveSig]
        int GetName(ref int pccBuffer, StringBuilder pwzName);
        [PreserveSig]
        int GetVersion(out int versionHi, out int versionLow);
        [PreserveSig]
        int IsEqual(IAssemblyName pAsmName, int cmpFlags);
        [PreserveSig]
        int Clone(out IAssemblyName pAsmName);
    }

    /// <summary>
    /// As with IAssemblyName, the order of methods is the order of the native slots.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("e707dcde-d1cd-11d2-bab9-00c04f8eceae")]
    internal interface IGACAssemblyCache
    {
        [PreserveSig]
        int GetNextAssembly(int flags, [MarshalAs(UnmanagedType.LPWStr)] string assemblyName, InstallReference refData, out int disposition);
        [PreserveSig]
        int QueryAssemblyInfo(int flags, [MarshalAs(UnmanagedType.LPWStr)] string assemblyName, ref AssemblyInfo assemblyInfo);
        [PreserveSig]
        int CreateAssemblyItem(int flags, IntPtr pvReserved, out object ppAsmItem, [MarshalAs(UnmanagedType.LPWStr)] string assemblyName);
        [PreserveSig]
        int CreateScavenger(out object ppAsmScavenger);
        [PreserveSig]
        int InstallAssembly(int flags, [MarshalAs(UnmanagedType.LPWStr)] string assemblyFilePath, InstallReference refData);
    }

    internal interface IResolver
    {
        string ResolveLocation(string name, ProcessorArchitecture architecture);

        IEnumerable Assemblies { get; }
    }

    /// <summary>
    /// Member names keep their lowercase form, so parsing or printing them by name must match that
    /// spelling exactly.
    /// </summary>
    internal enum ProcessorArchitecture
    {
        None = 0,
        msil = 1,
        x86 = 2,
        ia64 = 3,
        amd64 = 4
    }

    /// <summary>
    /// All is 0xa7, the sum of every other flag: 1 + 2 + 4 + 0x20 + 0x80 = 167. Adding a flag
    /// without updating All leaves the new flag out of it.
    /// </summary>
    [Flags]
    internal enum AssemblyDisplayFlags
    {
        Name = 1,
        Version = 2,
        Culture = 4,
        PublicKeyToken = 0x20,
        Architecture = 0x80,
        All = 0xa7
    }

    internal enum CacheLocation
    {
        Global = 0,
        Local = 1,
        Download = 2
    }

    /// <summary>
    /// Structs default to sequential layout, so these private fields are marshalled in declaration
    /// order. The two strings go across as wide-character pointers.
    /// </summary>
    internal struct InstallReference
    {
        private int size;
        private int flags;
        private Guid schemeId;
        [MarshalAs(UnmanagedType.LPWStr)]
        private string identifier;
        [MarshalAs(UnmanagedType.LPWStr)]
        private string nonCanonicalData;
    }

    /// <summary>
    /// Fields are marshalled in declaration order; CurrentPath crosses as a wide-character string.
    /// </summary>
    internal struct AssemblyInfo
    {
        public int InfoSize;
        public int AssemblyFlags;
        public long SizeInKilobytes;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string CurrentPath;
        public int PathCapacity;
    }
}
