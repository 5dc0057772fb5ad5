/*
 * Builds and resolves text identifiers for code items. Create climbs from an item to its assembly
 * and writes the scheme, assembly name and version, a kind word and a path built from GetTypePath,
 * GetParameterText and GetTypeText. Resolve works the other way: FindAssembly parses the assembly
 * part and finds it among loaded assemblies or through the cache, GetKind reads the kind word, and
 * the path is followed through modules, nested types and members. Members are matched by
 * rebuilding each candidate's identifier with Create and comparing texts, so the writing and
 * reading sides must stay in step.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Text;
using Reflector.CodeModel;
using Reflector.Collections;

namespace Reflector.Review.Data
{
    /// <summary>
    /// A text identifier for an assembly, module, resource, namespace, type or member that can be
    /// kept (bookmarks, tabs, the clipboard) and resolved again later. Its form is
    /// "code://Name:Version" followed, below the assembly, by "/kind:path", e.g.
    /// "code://App:1.0.0.0/method:Ns.Type/Run(System.String):System.Void".
    /// </summary>
    public class CodeIdentifier
    {
        private const string Scheme = "code://";
        /// <summary>
        /// Held exactly as given. Neither the constructor nor the setter checks the text, and
        /// GetKind is what decides whether it is usable.
        /// </summary>
        private string identifier;

        /// <summary>
        /// Takes either an identifier text or a code item; an item of another kind gives "".
        /// </summary>
        public CodeIdentifier(object value)
        {
            string text = value as string;
            // Strings are checked first, so a string value is always kept as the identifier text
            // rather than being converted.
            this.identifier = (text != null) ? text : Create(value);
        }

        public string Identifier
        {
            get { return this.identifier; }
            set { this.identifier = value; }
        }

        public override string ToString()
        {
            return this.identifier;
        }

        public enum IdentifierKind
        {
            None,
            Assembly,
            Module,
            Resource,
            Type,
            Field,
            Method,
            Namespace,
            Property,
            Event
        }

        /// <summary>
        /// Indexed by IdentifierKind: each name's position is the enum value it maps to, so both
        /// must keep the same order. None and Assembly have no kind word and hold null, which never
        /// matches because the parsed kind is never null.
        /// </summary>
        private static readonly string[] kindNames = { null, null, "module", "resource", "type", "field", "method", "namespace", "property", "event" };

        /// <summary>
        /// The kind of item the identifier names.
        /// </summary>
        public IdentifierKind GetKind()
        {
            if ((this.identifier == null) || !this.identifier.StartsWith(Scheme, StringComparison.Ordinal) || (this.identifier.Length == Scheme.Length))
            {
                return IdentifierKind.None;
            }
            string rest = this.GetPath();
            if (rest == null)
            {
                return IdentifierKind.Assembly;
            }
            int colon = rest.IndexOf(':');
            // The kind is the path text up to its first colon. "method:Ns.Type/Run():System.Void"
            // gives "method", which is at index 6, IdentifierKind.Method. An unknown word gives
            // None.
            string kind = (colon < 0) ? rest : rest.Substring(0, colon);
            int index = Array.IndexOf(kindNames, kind);
            return (index < 0) ? IdentifierKind.None : (IdentifierKind) index;
        }

        #region Creating
        /// <summary>
        /// Item kinds are tried in a fixed order, with type references checked before members. An
        /// item whose assembly cannot be found ends up as an empty string through Join.
        /// </summary>
        private static string Create(object value)
        {
            IAssembly assembly = value as IAssembly;
            if (assembly != null)
            {
                return GetAssemblyText(assembly);
            }
            IModule module = value as IModule;
            if (module != null)
            {
                return Join(module.Assembly, "module", module.Name);
            }
            IResource resource = value as IResource;
            if (resource != null)
            {
                return Join(resource.Module.Assembly, "resource", resource.Name);
            }
            INamespace namespaceValue = value as INamespace;
            if (namespaceValue != null)
            {
                // A namespace has no assembly of its own, so its first type supplies one. A
                // namespace with no types gives an empty string.
                foreach (ITypeDeclaration typeDeclaration in namespaceValue.Types)
                {
                    return Join(GetAssembly(typeDeclaration), "namespace", namespaceValue.Name);
                }
                return string.Empty;
            }
            ITypeReference typeReference = value as ITypeReference;
            if (typeReference != null)
            {
                return Join(GetAssembly(typeReference), "type", GetTypePath(typeReference));
            }
            IMemberReference member = value as IMemberReference;
            // A member whose declaring type is not a type reference falls through to the empty
            // result.
            ITypeReference declaringType = (member == null) ? null : (member.DeclaringType as ITypeReference);
            if (declaringType != null)
            {
                string path = GetTypePath(declaringType) + "/" + member.Name;
                IMethodReference method = member as IMethodReference;
                if (method != null)
                {
                    // Methods add their parameter list and a return type after a colon. Run taking
                    // a System.String and returning System.Void becomes
                    // "Ns.Type/Run(System.String):System.Void".
                    return Join(GetAssembly(declaringType), "method", path + GetParameterText(method.Parameters) + ":" + GetTypeText(method.ReturnType.Type));
                }
                IPropertyReference property = member as IPropertyReference;
                if (property != null)
                {
                    // Properties carry parameters too, so indexers with different parameter lists
                    // get distinct identifiers. A plain property ends in "()".
                    return Join(GetAssembly(declaringType), "property", path + GetParameterText(property.Parameters));
                }
                if (member is IFieldReference)
                {
                    return Join(GetAssembly(declaringType), "field", path);
                }
                if (member is IEventReference)
                {
                    return Join(GetAssembly(declaringType), "event", path);
                }
            }
            return string.Empty;
        }

        private static string Join(IAssemblyReference assembly, string kind, string path)
        {
            // A null assembly makes the whole identifier empty instead of a partial path.
            return (assembly == null) ? string.Empty : GetAssemblyText(assembly) + "/" + kind + ":" + path;
        }

        private static string GetAssemblyText(IAssemblyReference assembly)
        {
            return Scheme + assembly.Name + ":" + ((assembly.Version == null) ? string.Empty : assembly.Version.ToString());
        }

        /// <summary>
        /// The assembly that holds a type: its module's assembly, or the assembly a type
        /// reference points to.
        /// </summary>
        private static IAssemblyReference GetAssembly(ITypeReference type)
        {
            // Nested types are owned by their enclosing type, so the loop climbs to the outermost
            // one. Its owner is a module, for a declared type, or an assembly reference, for a
            // type from elsewhere; any other owner gives null.
            object owner = type.Owner;
            while (owner is ITypeReference)
            {
                owner = ((ITypeReference) owner).Owner;
            }
            IModule module = owner as IModule;
            if (module != null)
            {
                return module.Assembly;
            }
            return owner as IAssemblyReference;
        }

        /// <summary>
        /// "Namespace.Name", with nested types joined by "+".
        /// </summary>
        private static string GetTypePath(ITypeReference type)
        {
            // A generic instance is named by its generic definition, so all instances of one
            // generic type share a type path. Their arguments appear only through GetTypeText.
            if (type.GenericType != null)
            {
                type = type.GenericType;
            }
            ITypeReference owner = type.Owner as ITypeReference;
            if (owner != null)
            {
                // For example, Inner nested in Ns.Outer gives "Ns.Outer+Inner". FindType splits on
                // the same "+".
                return GetTypePath(owner) + "+" + type.Name;
            }
            // A type with no namespace is written as its bare name.
            return string.IsNullOrEmpty(type.Namespace) ? type.Name : type.Namespace + "." + type.Name;
        }

        private static string GetParameterText(IParameterDeclarationCollection parameters)
        {
            // Parameters of types System.String and System.Int32 give
            // "(System.String,System.Int32)"; no parameters give "()".
            StringBuilder builder = new StringBuilder("(");
            for (int i = 0; i < parameters.Count; i++)
            {
                if (i != 0)
                {
                    builder.Append(',');
                }
                builder.Append(GetTypeText(parameters[i].ParameterType));
            }
            return builder.Append(')').ToString();
        }

        private static string GetTypeText(IType type)
        {
            ITypeReference typeReference = type as ITypeReference;
            if (typeReference != null)
            {
                string text = GetTypePath(typeReference);
                // Arguments are written recursively inside angle brackets. For example, Map in
                // namespace N with arguments System.String and System.Int32 gives
                // "N.Map<System.String,System.Int32>".
                if (typeReference.GenericArguments.Count != 0)
                {
                    string[] arguments = new string[typeReference.GenericArguments.Count];
                    for (int i = 0; i < arguments.Length; i++)
                    {
                        arguments[i] = GetTypeText(typeReference.GenericArguments[i]);
                    }
                    text += "<" + string.Join(",", arguments) + ">";
                }
                return text;
            }
            IArrayType arrayType = type as IArrayType;
            if (arrayType != null)
            {
                // Two dimensions give "[,]". A count of 0 or 1 gives "[]", because Math.Max keeps
                // the comma count from going negative.
                return GetTypeText(arrayType.ElementType) + "[" + new string(',', Math.Max(0, arrayType.Dimensions.Count - 1)) + "]";
            }
            IPointerType pointerType = type as IPointerType;
            if (pointerType != null)
            {
                return GetTypeText(pointerType.ElementType) + "*";
            }
            IReferenceType referenceType = type as IReferenceType;
            if (referenceType != null)
            {
                return GetTypeText(referenceType.ElementType) + "&";
            }
            IGenericParameter genericParameter = type as IGenericParameter;
            if (genericParameter != null)
            {
                return genericParameter.Name;
            }
            IGenericArgument genericArgument = type as IGenericArgument;
            if (genericArgument != null)
            {
                // Written by position with invariant digits, so the first argument is "!0" in any
                // culture.
                return "!" + genericArgument.Position.ToString(CultureInfo.InvariantCulture);
            }
            // Other type kinds fall back to ToString, and null gives an empty string.
            return (type == null) ? string.Empty : type.ToString();
        }
        #endregion

        #region Resolving
        /// <summary>
        /// The part after the assembly, or null for an assembly identifier.
        /// </summary>
        private string GetPath()
        {
            // The search starts after the scheme so its two slashes are skipped. The first slash
            // after that separates the assembly part from the path.
            int slash = this.identifier.IndexOf('/', Scheme.Length);
            return (slash < 0) ? null : this.identifier.Substring(slash + 1);
        }

        /// <summary>
        /// The loaded assembly the identifier names. When it is not loaded and a cache is given,
        /// the cache's location for it is loaded.
        /// </summary>
        public IAssembly ResolveAssembly(IAssemblyManager2 assemblyManager, object assemblyCache)
        {
            // An object that is not an IAssemblyCache is treated as no cache.
            return this.FindAssembly(assemblyManager, assemblyCache as IAssemblyCache);
        }

        public IAssemblyReference GetAssemblyFor(IAssemblyManager assemblyManager, object assemblyCache)
        {
            return this.FindAssembly(assemblyManager, assemblyCache as IAssemblyCache);
        }

        private IAssembly FindAssembly(IAssemblyManager assemblyManager, IAssemblyCache assemblyCache)
        {
            // A null manager, or text GetKind rejects, returns null before any parsing.
            if ((assemblyManager == null) || (this.GetKind() == IdentifierKind.None))
            {
                return null;
            }
            int slash = this.identifier.IndexOf('/', Scheme.Length);
            string text = (slash < 0) ? this.identifier.Substring(Scheme.Length) : this.identifier.Substring(Scheme.Length, slash - Scheme.Length);
            int colon = text.LastIndexOf(':');
            string name = (colon < 0) ? text : text.Substring(0, colon);
            string version = (colon < 0) ? string.Empty : text.Substring(colon + 1);
            foreach (IAssembly assembly in assemblyManager.Assemblies)
            {
                // An empty version accepts any version of that name; otherwise Version.ToString()
                // must equal the text exactly. The first match in the manager's order wins.
                if ((assembly.Name == name) && ((version.Length == 0) || ((assembly.Version != null) && (assembly.Version.ToString() == version))))
                {
                    return assembly;
                }
            }
            // The cache is asked only when nothing loaded matches, and only a non-empty location
            // is loaded. Whatever LoadFile returns is the result.
            if (assemblyCache != null)
            {
                Reflector.CodeModel.Memory.AssemblyReference reference = new Reflector.CodeModel.Memory.AssemblyReference();
                reference.Name = name;
                if (version.Length != 0)
                {
                    // A version text that System.Version cannot parse makes this throw.
                    reference.Version = new Version(version);
                }
                string location = assemblyCache.QueryLocation(reference, null);
                if (!string.IsNullOrEmpty(location))
                {
                    return assemblyManager.LoadFile(location);
                }
            }
            return null;
        }

        /// <summary>
        /// The item the identifier names, or null when it is not found.
        /// </summary>
        public object Resolve(object assemblyManager, IAssemblyCache assemblyCache)
        {
            // Every kind needs its assembly, so none can resolve without one.
            IAssembly assembly = this.FindAssembly(assemblyManager as IAssemblyManager, assemblyCache);
            if (assembly == null)
            {
                return null;
            }
            IdentifierKind kind = this.GetKind();
            if (kind == IdentifierKind.Assembly)
            {
                return assembly;
            }
            string rest = this.GetPath();
            // The path is everything after the first colon of the part below the assembly, so
            // later colons stay in it, as in "Ns.Type/Run():System.Void".
            string path = rest.Substring(rest.IndexOf(':') + 1);
            switch (kind)
            {
                case IdentifierKind.Module:
                    foreach (IModule module in assembly.Modules)
                    {
                        if (module.Name == path)
                        {
                            return module;
                        }
                    }
                    return null;
                case IdentifierKind.Resource:
                    foreach (IResource resource in assembly.Resources)
                    {
                        if (resource.Name == path)
                        {
                            return resource;
                        }
                    }
                    return null;
                case IdentifierKind.Namespace:
                    TypeDeclarationGroups groups = new TypeDeclarationGroups();
                    foreach (IModule module in assembly.Modules)
                    {
                        foreach (ITypeDeclaration typeDeclaration in module.Types)
                        {
                            if (typeDeclaration.Namespace == path)
                            {
                                groups.AddTypeDeclaration(typeDeclaration);
                            }
                        }
                    }
                    // Types with that exact namespace are gathered from every module before the
                    // group is taken. No match gives null.
                    return (groups.Count == 0) ? null : groups[path];
                case IdentifierKind.Type:
                    return FindType(assembly, path);
            }
            // The remaining kinds are members. The declaring type's path runs up to the first
            // slash, so "Ns.Type/Run():System.Void" gives "Ns.Type".
            int slash = path.IndexOf('/');
            ITypeDeclaration declaringType = (slash < 0) ? null : FindType(assembly, path.Substring(0, slash));
            if (declaringType == null)
            {
                return null;
            }
            foreach (object member in GetMembers(declaringType, kind))
            {
                // A member matches when its rebuilt identifier equals this one exactly, assembly
                // part included. The stored text must therefore be in the form Create writes, with
                // the same name and version text.
                if (Create(member) == this.identifier)
                {
                    return member;
                }
            }
            return null;
        }

        private static ICollection GetMembers(ITypeDeclaration type, IdentifierKind kind)
        {
            switch (kind)
            {
                case IdentifierKind.Field:
                    return type.Fields;
                case IdentifierKind.Method:
                    return type.Methods;
                case IdentifierKind.Property:
                    return type.Properties;
                case IdentifierKind.Event:
                    return type.Events;
            }
            // Kinds without members give an empty collection, so Resolve's loop finds nothing.
            return new object[0];
        }

        private static ITypeDeclaration FindType(IAssembly assembly, string path)
        {
            // "Ns.Outer+Inner" gives the top-level path "Ns.Outer" followed by one nested name.
            string[] names = path.Split('+');
            foreach (IModule module in assembly.Modules)
            {
                foreach (ITypeDeclaration typeDeclaration in module.Types)
                {
                    // The first top-level type with that path is the one whose nested types are
                    // searched.
                    if (GetTypePath(typeDeclaration) == names[0])
                    {
                        return FindNestedType(typeDeclaration, names, 1);
                    }
                }
            }
            return null;
        }

        private static ITypeDeclaration FindNestedType(ITypeDeclaration type, string[] names, int index)
        {
            // Once every name is used, the type reached is the result.
            if (index == names.Length)
            {
                return type;
            }
            foreach (ITypeDeclaration nestedType in type.NestedTypes)
            {
                // Nested names are compared with Name alone, since the outer part of the path has
                // already been matched.
                if (nestedType.Name == names[index])
                {
                    return FindNestedType(nestedType, names, index + 1);
                }
            }
            return null;
        }
        #endregion
    }
}
