// The shipped queries (Queries.targets builds one DLL per query with one of the symbols below):
// an "Assembly Manager" query lists the loaded assemblies, any other lists its active item.
using System.Collections.Generic;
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

    private IEnumerable<object> Items()
    {
        foreach (IAssembly assembly in this.AssemblyManager.Assemblies)
            yield return assembly;
    }
#else
public class GeneratedQuery : IQuery<ActiveItemType>
{
    public IAssemblyManager AssemblyManager { get; set; }

    public ActiveItemType ActiveItem { get; private set; }

    public void SetActiveItem(object activeItem)
    {
        this.ActiveItem = (ActiveItemType)activeItem;
    }

    private IEnumerable<object> Items()
    {
        yield return this.ActiveItem;
    }
#endif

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
