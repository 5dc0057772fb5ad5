// The shipped queries. Queries.targets builds one DLL per query with two symbols, its kind
// (the type of its active item) and its file name, which selects the part of Items() it runs:
// lines for an Output Window query, code items for a Linked List View query.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using Reflector.CodeModel;
using Reflector.PowerCommands.Configuration.Query;
using Reflector.Review.Data;
#if ASSEMBLY
using ActiveItemType = Reflector.CodeModel.IAssembly;
#elif MODULE
using ActiveItemType = Reflector.CodeModel.IModule;
#elif TYPE
using ActiveItemType = Reflector.CodeModel.ITypeDeclaration;
#elif METHOD
using ActiveItemType = Reflector.CodeModel.IMethodDeclaration;
#endif

#if ASSEMBLY_MANAGER
public class GeneratedQuery : IAssemblyManagerQuery
{
    public IAssemblyManager AssemblyManager { get; set; }
#else
public class GeneratedQuery : IQuery<ActiveItemType>
{
    public IAssemblyManager AssemblyManager { get; set; }

    public ActiveItemType ActiveItem { get; private set; }

    public void SetActiveItem(object activeItem)
    {
        this.ActiveItem = (ActiveItemType)activeItem;
    }
#endif

    private IEnumerable<object> Items()
    {
#if Assembly_Dependencies
        return from IModule module in this.ActiveItem.Modules
               from object reference in module.AssemblyReferences
               select reference;
#elif Box_Count_by_Method
        return from method in Methods(Types(this.ActiveItem))
               let count = Instructions(method).Count(i => i.Code == 0x8C)
               where count > 0
               select method + ": " + count;
#elif Count_of_Sealed_Classes
        return new object[] { Types(this.ActiveItem).Count(type => type.Sealed && !type.ValueType) };
#elif Method_and_Property_Count_by_Type
        return Types(this.ActiveItem)
            .Select(type => type + ": " + type.Methods.Count + " methods, " + type.Properties.Count + " properties");
#elif Type_Count_by_Namespace_for_Assembly
        return CountByNamespace(Types(this.ActiveItem));
#elif List_Enums
        return Types(this.ActiveItem).Where(IsEnum);
#elif List_Enums_with_FlagsAttribute
        return Types(this.ActiveItem).Where(type => IsEnum(type) && HasAttribute(type, "FlagsAttribute"));
#elif List_Extension_Methods
        return Methods(Types(this.ActiveItem)).Where(IsExtension);
#elif List_Interfaces
        return Types(this.ActiveItem).Where(type => type.Interface);
#elif List_All_Control_Children
        return Types(this.ActiveItem).Where(type => BaseTypes(type)
            .Any(baseType => Is(baseType, "System.Windows.Forms", "Control")));
#elif List_Javascript_resources
        return from IAssembly assembly in this.AssemblyManager.Assemblies
               from IResource resource in assembly.Resources
               where resource.Name.EndsWith(".js", StringComparison.OrdinalIgnoreCase)
               select assembly.Name + ": " + resource.Name;
#elif Type_Count_by_Namespace_All_Assemblies
        return CountByNamespace(this.AllTypes());
#elif List_All_Types_with_a_Finalizer
        return this.AllTypes().Where(type => type.Methods.Cast<IMethodDeclaration>()
            .Any(method => method.Name == "Finalize" && method.Virtual && !method.NewSlot));
#elif List_Types_with_a_Close_and_Dispose_Method
        return this.AllTypes().Where(type => new[] { "Close", "Dispose" }
            .All(name => type.Methods.Cast<IMethodDeclaration>().Any(method => method.Name == name)));
#elif Exceptions_Thrown
        // "throw new T(...)": a newobj of T's constructor right before the throw.
        return (from IMethodDeclaration method in this.ActiveItem.Methods
                from pair in Instructions(method).Zip(Instructions(method).Skip(1), (first, next) => new { first, next })
                where pair.first.Code == 0x73 && pair.next.Code == 0x7A
                select method.Name + ": " + ((IMethodReference)pair.first.Value).DeclaringType).Distinct();
#elif Find_Extension_Methods_For_This_Type
        return from method in Methods(this.AllTypes())
               where IsExtension(method) && Is(method.Parameters.Cast<IParameterDeclaration>().First().ParameterType as ITypeReference, this.ActiveItem.Namespace, this.ActiveItem.Name)
               select method.ToString();
#elif List_Events
        return this.ActiveItem.Events.Cast<object>();
#elif List_Fields
        return this.ActiveItem.Fields.Cast<object>();
#elif List_Methods
        return this.ActiveItem.Methods.Cast<object>();
#elif List_Properties
        return this.ActiveItem.Properties.Cast<object>();
#elif Types_that_Implement_Interface
        return this.AllTypes().Where(type => type.Interfaces.Cast<ITypeReference>()
            .Any(item => Is(item, this.ActiveItem.Namespace, this.ActiveItem.Name)));
#elif Find_Implementations
        // Methods of the types that derive from or implement the method's type, overriding or
        // implementing it by name and parameters or by an explicit override.
        ITypeReference owner = (ITypeReference)this.ActiveItem.DeclaringType;
        return from type in this.AllTypes()
               where type.Interfaces.Cast<ITypeReference>().Concat(BaseTypes(type)).Any(item => Is(item, owner.Namespace, owner.Name))
               from IMethodDeclaration method in type.Methods
               where method.Virtual && ((method.Name == this.ActiveItem.Name && Parameters(method) == Parameters(this.ActiveItem))
                   || method.Overrides.Cast<IMethodReference>().Any(item => item.Name == this.ActiveItem.Name && Is(item.DeclaringType as ITypeReference, owner.Namespace, owner.Name)))
               select method;
#elif Method_References_Used_By
        return Instructions(this.ActiveItem).Select(i => i.Value)
            .Where(value => value is IMethodReference || value is IFieldReference).Distinct();
#elif Method_IL_Instructions
        // The opcode names by their value as IInstruction.Code holds them (0xFExx for two bytes).
        Dictionary<int, string> names = typeof(OpCodes).GetFields().Select(field => (OpCode)field.GetValue(null))
            .ToDictionary(code => (int)(ushort)code.Value, code => code.Name);
        return Instructions(this.ActiveItem).Select(i => string.Format("L{0:X4}: {1} {2}", i.Offset, names[i.Code], i.Value).TrimEnd());
#elif Private_Method_Overrides
        return from method in Methods(Types(this.ActiveItem.Types))
               where method.Visibility == MethodVisibility.Private && method.Overrides.Count > 0
               select method.ToString();
#endif
    }

    // Every type of the collection, nested types after their owner.
    private static IEnumerable<ITypeDeclaration> Types(ITypeDeclarationCollection types)
    {
        return types.Cast<ITypeDeclaration>().SelectMany(type => new[] { type }.Concat(Types(type.NestedTypes)));
    }

    private static IEnumerable<ITypeDeclaration> Types(IAssembly assembly)
    {
        return assembly.Modules.Cast<IModule>().SelectMany(module => Types(module.Types));
    }

    // A copy of the assembly list as the query starts: resolving a base type loads more assemblies.
    private IEnumerable<ITypeDeclaration> AllTypes()
    {
        return this.AssemblyManager.Assemblies.Cast<IAssembly>().ToList().SelectMany(Types);
    }

    private static IEnumerable<IMethodDeclaration> Methods(IEnumerable<ITypeDeclaration> types)
    {
        return types.SelectMany(type => type.Methods.Cast<IMethodDeclaration>());
    }

    private static IEnumerable<IInstruction> Instructions(IMethodDeclaration method)
    {
        IMethodBody body = method.Body as IMethodBody;
        return (body == null) ? Enumerable.Empty<IInstruction>() : body.Instructions.Cast<IInstruction>();
    }

    // The base types of a type, as far as they resolve.
    private static IEnumerable<ITypeReference> BaseTypes(ITypeDeclaration type)
    {
        for (ITypeReference baseType = type.BaseType; baseType != null; type = baseType.Resolve(), baseType = (type == null) ? null : type.BaseType)
            yield return baseType;
    }

    private static bool Is(ITypeReference type, string typeNamespace, string name)
    {
        return (type != null) && (type.Namespace == typeNamespace) && (type.Name == name);
    }

    private static bool IsEnum(ITypeDeclaration type)
    {
        return Is(type.BaseType, "System", "Enum");
    }

    private static bool IsExtension(IMethodDeclaration method)
    {
        return method.Static && HasAttribute(method, "ExtensionAttribute");
    }

    private static bool HasAttribute(ICustomAttributeProvider item, string name)
    {
        return item.Attributes.Cast<ICustomAttribute>().Any(attribute => ((ITypeReference)attribute.Constructor.DeclaringType).Name == name);
    }

    private static string Parameters(IMethodDeclaration method)
    {
        return string.Join(",", method.Parameters.Cast<IParameterDeclaration>().Select(parameter => parameter.ParameterType));
    }

    // Nested types are counted with their owner only.
    private static IEnumerable<object> CountByNamespace(IEnumerable<ITypeDeclaration> types)
    {
        return types.Where(type => !(type.Owner is ITypeReference)).GroupBy(type => type.Namespace).Select(group => group.Key + ": " + group.Count());
    }

    public IEnumerable<string> ExecuteQueryForConsole()
    {
        foreach (object item in this.Items())
            yield return item.ToString();
    }

    public IEnumerable<CodeIdentifier> ExecuteQueryForListView()
    {
        foreach (object item in this.Items())
            yield return new CodeIdentifier(item);
    }

    public string LinqText
    {
        get { return string.Empty; }
    }
}
