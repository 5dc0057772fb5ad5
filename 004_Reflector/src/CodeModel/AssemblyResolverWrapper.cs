using System.Collections;

namespace Reflector.CodeModel
{
    /// <summary>
    /// Put in place of the manager's resolver for one pass (writing or analyzing an item), so a
    /// reference that failed to resolve is not asked for again during that pass.
    /// </summary>
    public class AssemblyResolverWrapper : IAssemblyResolver
    {
        private IAssemblyResolver resolver;
        private Hashtable failed = new Hashtable();

        public AssemblyResolverWrapper(IAssemblyResolver resolver)
        {
            this.resolver = resolver;
        }

        public IAssembly Resolve(IAssemblyReference value, string localPath)
        {
            string key = value.ToString();
            if ((this.resolver == null) || this.failed.Contains(key))
            {
                return null;
            }
            IAssembly assembly = this.resolver.Resolve(value, localPath);
            if (assembly == null)
            {
                this.failed[key] = key;
            }
            return assembly;
        }
    }
}
