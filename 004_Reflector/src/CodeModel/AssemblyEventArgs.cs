using System;

namespace Reflector.CodeModel
{
    /// <summary>
    /// Names the assembly an assembly-manager event is about.
    /// </summary>
    public class AssemblyEventArgs : EventArgs
    {
        private IAssembly assembly;

        public AssemblyEventArgs(IAssembly assembly)
        {
            this.assembly = assembly;
        }

        public IAssembly Assembly
        {
            get { return this.assembly; }
        }
    }
}
