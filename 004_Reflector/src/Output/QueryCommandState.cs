/*
 * Keeps a 'Run Query' submenu on command bars in step with the saved queries. It listens to the
 * initializer's added and removed events and adds one button for each query whose ShowOnMenu flag
 * is set. It removes buttons, and any submenu left empty, when a query is removed or hidden. Each
 * query's command bar is picked by its query type, and submenus are created lazily and tracked in
 * Menus by bar name. Clicking a button runs the query whose name equals the button text, and
 * Unload removes the submenus and detaches from the static events.
 */
using System;
using System.Windows.Forms;
using Reflector;
using Reflector.CodeModel;
using Reflector.PowerCommands.Configuration.Query;
using System.Collections.Generic;
using Reflector.AssemblyLoading;

namespace Reflector.Output
{
    internal sealed class QueryCommandState
    {
        ICommandBarManager commandbarManager;
        /// <summary>
        /// Submenus keyed by command bar name; GetMenu adds an entry when a bar has no 'Run Query'
        /// item yet.
        /// </summary>
        Dictionary<string, ICommandBarMenu> Menus = new Dictionary<string, ICommandBarMenu>();

        public QueryCommandState(IServiceProvider serviceProvider)
        {
            commandbarManager = (ICommandBarManager)serviceProvider.GetService(typeof(ICommandBarManager));
            QueryCommandInitializer.QueryAdded += new EventHandler(QueryManager_QueryAdded);
            QueryCommandInitializer.QueryRemoved += new EventHandler(QueryManager_QueryRemoved);
        }

        private void Add(Reflector.PowerCommands.Configuration.Query.ReflectorQuery instance)
        {
            if (!this.Contains(instance))
            {
                this.AddQuery(instance);
            }
        }

        void QueryManager_QueryAdded(object sender, EventArgs e)
        {
            // The sender of these events is the query itself, not an event source.
            Reflector.PowerCommands.Configuration.Query.ReflectorQuery instance = (Reflector.PowerCommands.Configuration.Query.ReflectorQuery)sender;
            // A query whose ShowOnMenu flag is off loses its button if it had one, so clearing the
            // flag and saving again takes the query off the menu.
            if (instance.ShowOnMenuAsBool)
            {
                this.Add(instance);
            }
            else
            {
                if (this.Contains(instance))
                {
                    this.Remove(instance);
                }
            }
        }

        void QueryManager_QueryRemoved(object sender, EventArgs e)
        {
            this.Remove((Reflector.PowerCommands.Configuration.Query.ReflectorQuery)sender);
        }

        private ICommandBarMenu GetMenu(string name)
        {
            // Whether the submenu exists is decided by searching the bar for the 'Run Query'
            // caption; when it is missing, AddMenu creates it and records it in Menus.
            if (CommandItemFinder.Find(commandbarManager.CommandBars[name].Items, "Run Query") == null)
            {
                this.AddMenu(name);
            }
            return this.Menus[name];
        }

        private void AddMenu(string name)
        {
            // The submenu identifier is the bar name followed by '.Queries'.
            this.Menus.Add(name, commandbarManager.CommandBars[name].Items.AddMenu(name + ".Queries", "Run Query"));
        }

        public void AddAllQueries()
        {
            // Initial population: GetMenuQueries chooses the queries, and AddQuery replaces any
            // button that has the same name.
            foreach (Reflector.PowerCommands.Configuration.Query.ReflectorQuery instance in QueryCommandInitializer.GetMenuQueries())
            {
                this.AddQuery(instance);
            }
        }

        private void AddQuery(Reflector.PowerCommands.Configuration.Query.ReflectorQuery instance)
        {
            string name = QueryTypeRegistry.GetCommandBarNames()[instance.QueryType];
            ICommandBarItemCollection commandBarItems = GetMenu(name).Items;
            
            //Get rid of duplicates if there are any.
            ICommandBarItem item = CommandItemFinder.Find(commandBarItems, instance.Name);
            // An existing button with the same name is removed first, so re-adding an edited query
            // leaves a single button.
            if (item != null)
            {
                commandBarItems.Remove(item);
            }

            //Create new items for it.
			commandBarItems.AddButton(instance.Name, new EventHandler(this.OnClickRunQueryButton));
        }

        /// <summary>
        /// This goes through GetMenu, so even checking membership creates the submenu on that bar
        /// if it is absent.
        /// </summary>
        private bool Contains(Reflector.PowerCommands.Configuration.Query.ReflectorQuery instance)
        {
            string name = QueryTypeRegistry.GetCommandBarNames()[instance.QueryType];
            ICommandBarItemCollection commandBarItems = GetMenu(name).Items;
            return (CommandItemFinder.Find(commandBarItems, instance.Name) != null);
        }

        /// <summary>
        /// Takes the submenus away and stops following the saved queries.
        /// </summary>
        public void Unload()
        {
            this.RemoveAllMenus();
            QueryCommandInitializer.QueryAdded -= new EventHandler(QueryManager_QueryAdded);
            QueryCommandInitializer.QueryRemoved -= new EventHandler(QueryManager_QueryRemoved);
        }

        public void RemoveAllMenus()
        {
            // The keys are copied into a list because Menus is changed inside the loop.
            foreach (string commanBarName in new List<string>(Menus.Keys))
            {
                for (int i = 0; i < Menus[commanBarName].Items.Count; i++)
                {
                    Menus[commanBarName].Items.RemoveAt(0);
                }
                // Each submenu is then detached from its bar and dropped from Menus.
                commandbarManager.CommandBars[commanBarName].Items.Remove(Menus[commanBarName]);
                Menus.Remove(commanBarName);
            }
        }

        private void OnClickRunQueryButton(object sender, EventArgs e)
        { 
            ICommandBarButton button = sender as ICommandBarButton;
            if( button != null )
            {
				// Dispatch uses the button caption, which AddQuery set to the query name.
				QueryCommandInitializer.Execute( button.Text );
            }
        }

        private void Remove(Reflector.PowerCommands.Configuration.Query.ReflectorQuery instance)
        {
            string name = QueryTypeRegistry.GetCommandBarNames()[instance.QueryType];
            ICommandBarItemCollection commandBarItems = GetMenu(name).Items;
            Remove(commandBarItems, instance);
            // Once the last button is gone, the submenu itself is taken off the bar and out of
            // Menus, so the next add creates it again.
            if( GetMenu(name).Items.Count == 0 )
            {
                commandbarManager.CommandBars[name].Items.Remove(Menus[name]);
                Menus.Remove(name);
            }
        }

        /// <summary>
        /// A name with no matching button is ignored.
        /// </summary>
        private static void Remove(ICommandBarItemCollection collection, Reflector.PowerCommands.Configuration.Query.ReflectorQuery instance)
        {
            ICommandBarItem itemToRemove = CommandItemFinder.Find(collection, instance.Name);
            if (itemToRemove != null)
            {
                collection.Remove(itemToRemove);
            }
        }
    }
}
