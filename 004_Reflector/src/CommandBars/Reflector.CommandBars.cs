/*
 * Builds Reflector command bar items from the add-in's menu configuration and tracks them so they
 * can later be shown, hidden, enabled, checked or filled by name. Initialize reads the shared
 * configuration. For each configured item whose id matches a command, it copies text, key binding
 * and image onto that command and then creates a bar item at every placement location. Each
 * created item is recorded in two per-location tables keyed by its text: one for lookup by name,
 * one for separator handling. Visibility changes made through SetVisible(name, ...) then recompute
 * whether each location's separator should show.
 */
namespace Reflector.CommandBars {
    internal sealed class MenuBuilder {
        private System.IServiceProvider serviceProvider;
        private ICommandMenu commandMenu;
        private Reflector.PowerCommands.Configuration.Addin.AddinConfiguration configuration;
        /// <summary>
        /// Maps location id to (item text to bar item) for every tracked item, including the
        /// children of registered menus. GetItemsByName and FindItem read only this table, and a
        /// location's presence here decides whether it counts as new.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, ICommandBarItem>> menuItems = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, ICommandBarItem>>();
        /// <summary>
        /// Same shape as menuItems but without menu children; UpdateSeparators scans it to find
        /// each location's "-" entry and the items beside it.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, ICommandBarItem>> separatorGroups = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, ICommandBarItem>>();
        public MenuBuilder(System.IServiceProvider serviceProvider, ICommandMenu commandMenu) {
            this.serviceProvider = serviceProvider;
            this.commandMenu = commandMenu;
        }
        /// <summary>
        /// Must run before the other members are useful: the constructor only stores its arguments,
        /// and both tables are filled here through ApplyConfiguration.
        /// </summary>
        public void Initialize() {
            configuration = Reflector.PowerCommands.Configuration.Addin.AddinConfiguration.Instance;
            configuration.Read();
            ApplyConfiguration();
        }
        private void ApplyConfiguration() {
            foreach (Reflector.PowerCommands.Configuration.Addin.MenuItem menuItem in configuration.MenuItems) {
                Reflector.NS056.CommandItem commandItem = FindCommandItem(menuItem.Id);
                // Configured ids with no matching command are skipped, so nothing is placed for
                // them.
                if (commandItem == null) {
                    continue;
                }
                commandItem.Text = menuItem.Text;
                // Keys.None in the configuration leaves the command's existing binding in place
                // rather than clearing it.
                if (menuItem.KeyBinding != System.Windows.Forms.Keys.None) {
                    commandItem.KeyBinding = menuItem.KeyBinding;
                }
                commandItem.Visible = true;
                commandItem.Enabled = true;
                commandItem.ImageName = menuItem.ImageName;
                PlaceMenuItem(menuItem, commandItem);
                // Placement runs first, so the command's bar items are already created and
                // registered when the command is handed this builder and refreshed.
                commandItem.SetCommandBar(this);
                commandItem.RefreshState();
            }
        }
        /// <summary>
        /// Removes every tracked item from its bar, mapping "root" (any letter case) to the first
        /// command bar. The tracking tables are not emptied, so lookups by name still return the
        /// removed items.
        /// </summary>
        public void RemoveAllItems() {
            foreach (string location in menuItems.Keys) {
                foreach (ICommandBarItem item in menuItems[location].Values) {
                    if (location.ToLower() == "root") {
                        CommandBarManager.CommandBars[0].Items.Remove(item);
                    } else {
                        CommandBarManager.CommandBars[location].Items.Remove(item);
                    }
                }
            }
        }
        /// <summary>
        /// Applies to every tracked item with this name at any location.
        /// </summary>
        public void SetEnabled(string name, bool enabled) {
            foreach (ICommandBarItem item in GetItemsByName(name)) {
                item.Enabled = enabled;
            }
        }
        /// <summary>
        /// Every item matching the name across all locations is cast to a check box, so the name
        /// must only refer to check box items.
        /// </summary>
        public void SetChecked(string name, bool isChecked) {
            foreach (ICommandBarCheckBox checkBox in GetItemsByName(name)) {
                checkBox.Checked = isChecked;
            }
        }
        /// <summary>
        /// Creates one bar item per location for the command, choosing the builder call by item
        /// type. For check boxes and buttons, an Index of -1 means append and any other value is
        /// the insert position.
        /// </summary>
        private void AddToLocations(System.Collections.Generic.List<Reflector.PowerCommands.Configuration.Addin.MenuLocation> locations, Reflector.PowerCommands.Configuration.Addin.MenuItem menuItem, Reflector.NS056.CommandItem commandItem) {
            ICommandBarItem item;
            foreach (Reflector.PowerCommands.Configuration.Addin.MenuLocation location in locations) {
                // The first item appended to a location not yet tracked gets a separator in front
                // of it. Registering the separator makes the location known, so later items there
                // get none. Example: two buttons appended to "Tools" give separator, button,
                // button.
                if (IsNewLocation(location.Id) && location.Index == -1) {
                    ICommandBarSeparator separator = (location.Id.ToLower() == "root" ? CommandBarManager.CommandBars[0] : CommandBarManager.CommandBars[location.Id]).Items.AddSeparator();
                    RegisterItem(location.Id, separator);
                }
                // Only the separator and the Menu branch translate "root" to the first bar;
                // sub-menus, check boxes and buttons look the bar up by the literal id.
                if (menuItem.ItemType == Reflector.PowerCommands.Common.MenuItemType.SubMenu) {
                    item = Reflector.AssemblyLoading.CommandBarBuilder.AddCommandMenu(CommandBarManager.CommandBars[location.Id].Items, location.Index, commandItem, menuItem);
                    RegisterMenu(location.Id, item);
                } else if (menuItem.ItemType == Reflector.PowerCommands.Common.MenuItemType.Menu) {
                    if (location.Id.ToLower() == "root") {
                        item = Reflector.AssemblyLoading.CommandBarBuilder.AddMenuAtLocation(CommandBarManager.CommandBars[0].Items, location, commandItem, menuItem);
                    } else {
                        item = Reflector.AssemblyLoading.CommandBarBuilder.AddMenuAtLocation(CommandBarManager.CommandBars[location.Id].Items, location, commandItem, menuItem);
                    }
                    RegisterMenu(location.Id, item);
                } else if (menuItem.ItemType == Reflector.PowerCommands.Common.MenuItemType.CheckBox) {
                    if (location.Index > -1) {
                        item = Reflector.AssemblyLoading.CommandBarBuilder.InsertCommandCheckBox(CommandBarManager.CommandBars[location.Id].Items, location.Index, commandItem, menuItem);
                    } else {
                        item = Reflector.AssemblyLoading.CommandBarBuilder.AddCommandCheckBox(CommandBarManager.CommandBars[location.Id].Items, commandItem, menuItem);
                    }
                    RegisterMenu(location.Id, item);
                } else {
                    if (location.Index > -1) {
                        item = Reflector.AssemblyLoading.CommandBarBuilder.InsertCommandButton(CommandBarManager.CommandBars[location.Id].Items, location.Index, commandItem);
                    } else {
                        item = Reflector.AssemblyLoading.CommandBarBuilder.AddCommandButton(CommandBarManager.CommandBars[location.Id].Items, commandItem);
                    }
                    RegisterItem(location.Id, item);
                }
            }
        }
        public ICommandBar GetCommandBar(string name) {
            return CommandBarManager.CommandBars[name];
        }
        /// <summary>
        /// A null Placement means the command is configured but gets no bar item; otherwise menus,
        /// context menus and toolbars are filled in that order.
        /// </summary>
        private void PlaceMenuItem(Reflector.PowerCommands.Configuration.Addin.MenuItem menuItem, Reflector.NS056.CommandItem commandItem) {
            if (menuItem.Placement != null) {
                AddToLocations(menuItem.Placement.Menus, menuItem, commandItem);
                AddToLocations(menuItem.Placement.ContextMenus, menuItem, commandItem);
                AddToLocations(menuItem.Placement.ToolBars, menuItem, commandItem);
            }
        }
        /// <summary>
        /// Returns null when either the location or the name is not tracked; unlike GetItemsByName,
        /// the name must match the registered text exactly.
        /// </summary>
        public ICommandBarItem FindItem(string location, string name) {
            if (menuItems.ContainsKey(location) && menuItems[location].ContainsKey(name)) {
                return menuItems[location][name];
            }
            return null;
        }
        /// <summary>
        /// Lazily yields every tracked item, at any location, whose key equals the name or the name
        /// prefixed with "&amp;"; for "Open", both "Open" and "&amp;Open" match. Callers therefore
        /// act on all copies of a command placed on several bars.
        /// </summary>
        public System.Collections.Generic.IEnumerable<ICommandBarItem> GetItemsByName(string name) {
            foreach (System.Collections.Generic.Dictionary<string, ICommandBarItem> items in menuItems.Values) {
                foreach (System.Collections.Generic.KeyValuePair<string, ICommandBarItem> entry in items) {
                    if (entry.Key == name || entry.Key == "&" + name) {
                        yield return entry.Value;
                    }
                }
            }
        }
        /// <summary>
        /// Separators are recomputed only when at least one matched item actually changed state, so
        /// repeated calls with the same value do no separator work.
        /// </summary>
        public void SetVisible(string name, bool visible) {
            bool changed = false;
            foreach (ICommandBarItem item in GetItemsByName(name)) {
                if (item.Visible != visible) {
                    changed = true;
                }
                item.Visible = visible;
            }
            if (changed) {
                UpdateSeparators();
            }
        }
        /// <summary>
        /// Affects only the one item at that location and leaves separators untouched.
        /// </summary>
        public void SetVisible(string location, string name, bool visible) {
            FindItem(location, name).Visible = visible;
        }
        /// <summary>
        /// For each location, walks its entries, remembering the "-" entry and stopping at the
        /// first visible non-separator item. A separator met during the walk is shown when such a
        /// visible item was found and hidden otherwise, and it is written only when its state
        /// differs.
        /// </summary>
        private void UpdateSeparators() {
            foreach (System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.Dictionary<string, ICommandBarItem>> group in separatorGroups) {
                ICommandBarItem separator = null;
                bool anyVisible = false;
                foreach (System.Collections.Generic.KeyValuePair<string, ICommandBarItem> entry in group.Value) {
                    if (entry.Key == "-") {
                        if (separator != null) {
                            throw new System.ApplicationException("Multiple separators in menu");
                        }
                        separator = entry.Value;
                    } else if (entry.Value.Visible) {
                        anyVisible = true;
                        break;
                    }
                }
                if (separator != null && separator.Visible != anyVisible) {
                    separator.Visible = anyVisible;
                }
            }
        }
        /// <summary>
        /// Appends one button per caption, all sharing the click handler, to every tracked item
        /// with this name; each such item is treated as a menu.
        /// </summary>
        public void AddButtons(string name, System.Collections.Generic.List<string> captions, System.EventHandler clickHandler) {
            foreach (ICommandBarItem item in GetItemsByName(name)) {
                ICommandBarMenu menu = item as ICommandBarMenu;
                foreach (string caption in captions) {
                    menu.Items.AddButton(caption, clickHandler);
                }
            }
        }
        /// <summary>
        /// Empties every tracked menu with this name; following it with AddButtons replaces that
        /// menu's buttons.
        /// </summary>
        public void ClearItems(string name) {
            foreach (ICommandBarItem item in GetItemsByName(name)) {
                ICommandBarMenu menu = item as ICommandBarMenu;
                menu.Items.Clear();
            }
        }
        /// <summary>
        /// A location counts as new until something has been registered there in menuItems.
        /// </summary>
        private bool IsNewLocation(string location) {
            return !menuItems.ContainsKey(location);
        }
        /// <summary>
        /// Puts the item in both tables, so it can be found by name and also takes part in
        /// separator handling.
        /// </summary>
        internal void RegisterItem(string location, ICommandBarItem item) {
            RegisterVisibleItem(location, item);
            RegisterSeparatorItem(location, item);
        }
        internal void RegisterVisibleItem(string location, ICommandBarItem item) {
            if (!menuItems.ContainsKey(location)) {
                menuItems.Add(location, new System.Collections.Generic.Dictionary<string, ICommandBarItem>());
            }
            // Items are keyed by their text. If a location already holds that text, the first item
            // stays and the new one is not tracked.
            string key = item.Text.ToString();
            if (!menuItems[location].ContainsKey(key)) {
                menuItems[location].Add(key, item);
            }
        }
        internal void RegisterSeparatorItem(string location, ICommandBarItem item) {
            if (!separatorGroups.ContainsKey(location)) {
                separatorGroups.Add(location, new System.Collections.Generic.Dictionary<string, ICommandBarItem>());
            }
            string key = item.Text.ToString();
            if (!separatorGroups[location].ContainsKey(key)) {
                separatorGroups[location].Add(key, item);
            }
        }
        /// <summary>
        /// Besides the item itself, each child already in the menu is added to menuItems under the
        /// same location so it can be found by name. Children are not put in separatorGroups, so
        /// they never affect separator visibility.
        /// </summary>
        private void RegisterMenu(string location, ICommandBarItem item) {
            RegisterItem(location, item);
            ICommandBarMenu menu = item as ICommandBarMenu;
            if (menu != null) {
                foreach (ICommandBarItem child in menu.Items) {
                    RegisterVisibleItem(location, child);
                }
            }
        }
        /// <summary>
        /// SingleOrDefault gives null when no command has this name and throws
        /// InvalidOperationException when more than one does.
        /// </summary>
        private Reflector.NS056.CommandItem FindCommandItem(string id) {
            return System.Linq.Enumerable.SingleOrDefault<Reflector.NS056.CommandItem>(commandMenu.GetItems(), item => item.Name == id);
        }
        /// <summary>
        /// Looked up from the service provider on every access rather than cached.
        /// </summary>
        public ICommandBarManager CommandBarManager {
            get {
                return Reflector.AssemblyLoading.ServiceLocator.GetService<ICommandBarManager>(serviceProvider);
            }
        }
    }
}
