/*
 * Query contracts built in layers: a base query with its LINQ text and two result forms, then an
 * assembly manager, then an active item. IQuery<T> exposes that item typed, while SetActiveItem
 * accepts any object.
 */
using System.Collections.Generic;
using Reflector.CodeModel;
using Reflector.Review.Data;

namespace Reflector.PowerCommands.Configuration.Query
{
    public interface IAssemblyManagerQuery : IReflectorQuery
    {
        IAssemblyManager AssemblyManager { get; set; }
    }

    public interface IHaveActiveItem : IAssemblyManagerQuery, IReflectorQuery
    {
        void SetActiveItem(object activeItem);
    }

    public interface IQuery<T> : IHaveActiveItem, IAssemblyManagerQuery, IReflectorQuery
    {
        T ActiveItem { get; }
    }

    public interface IReflectorQuery
    {
        /// <summary>
        /// The same query yields strings for console output or code identifiers for a list view.
        /// </summary>
        IEnumerable<string> ExecuteQueryForConsole();
        IEnumerable<CodeIdentifier> ExecuteQueryForListView();

        string LinqText { get; }
    }
}
