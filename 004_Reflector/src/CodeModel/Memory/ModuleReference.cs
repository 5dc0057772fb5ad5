using System;

namespace Reflector.CodeModel.Memory
{
    /// <summary>
    /// A reference to another module by name. Context is the module that holds the reference;
    /// the referenced module is looked up among the modules of the context's assembly.
    /// </summary>
    public class ModuleReference : IModuleReference
    {
        private string name;
        private IModule context;

        public int CompareTo(object obj)
        {
            IModuleReference reference = obj as IModuleReference;
            if (reference == null)
            {
                throw new ArgumentException("Argument must be module name", "obj");
            }
            return this.name.CompareTo(reference.Name);
        }

        /// <summary>
        /// Null when the context has no assembly or no module of that name.
        /// </summary>
        public IModule Resolve()
        {
            if ((this.context == null) || (this.context.Assembly == null))
            {
                return null;
            }
            foreach (IModule module in this.context.Assembly.Modules)
            {
                if (string.Compare(module.Name, this.name, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return module;
                }
            }
            return null;
        }

        public override string ToString()
        {
            return this.name;
        }

        public IModule Context
        {
            get { return this.context; }
            set { this.context = value; }
        }

        public string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }
    }
}
