using System;
using System.Runtime.InteropServices;

namespace Reflector.Metadata {
    internal sealed partial class PdbReader {
        /// <summary>
        /// The side-by-side symbol binder (CorSymBinder_SxS) of the Windows debugging API.
        /// </summary>
        [ComImport]
        [Guid("0A29FF9E-7F9C-4437-8B11-F424491E3931")]
        private class SymbolBinder {
        }

        /// <summary>
        /// The older symbol binder (CorSymBinder), tried when the side-by-side one is not registered.
        /// </summary>
        [ComImport]
        [Guid("AA544D41-28CB-11d3-BD22-0000F80849BD")]
        private class SymbolBinderLegacy {
        }

        [ComImport]
        [Guid("7DAC8207-D3AE-4C75-9B67-92801A497D44")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IMetadataImport {
        }
    }
}
