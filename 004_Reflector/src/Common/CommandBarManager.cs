/*
 * Builds the main window's command bars and keeps their Windows Forms views in step with the item
 * model. Items go into a CommandBarItemCollection, which repeats each insert and removal, at the
 * same index, in an IItemHost once one is attached. StripHost makes tool strip items from them and
 * MenuHost makes context menu items, and each host refreshes a view whenever its item raises
 * PropertyChanged. Strip bars are also child controls of the manager: CommandBarCollection stacks
 * them and OnLayout sizes the manager to them. Key presses go through PreProcessMessage, which
 * searches the strip bars depth first and clicks the first matching button.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Reflector.Common
{
	/// <summary>
	/// The command bars of the main window outside compatible mode. Menu bars and tool bars are
	/// strips stacked inside this control, which the window docks at its top; context menus are
	/// Windows Forms context menus. The items are the System.Windows.Forms.CommandBar* pieces, and
	/// each is drawn by a strip or menu item kept in step through the piece's PropertyChanged
	/// event. Shortcut keys reach the bar buttons through PreProcessMessage.
	/// </summary>
	internal class CommandBarManager : Control, ICommandBarManager
	{
		/// <summary>
		/// Holds the bars in the order they were added; strip bars in it are also child controls of
		/// this manager.
		/// </summary>
		private CommandBarCollection commandBars;

		public CommandBarManager()
		{
			this.Dock = DockStyle.Top;
			// The collection needs the manager so it can add and remove strips as child controls.
			this.commandBars = new CommandBarCollection(this);
		}

		public ICommandBarCollection CommandBars
		{
			get {return this.commandBars;}
		}

		/// <summary>
		/// The control is as high as the visible strips it holds.
		/// </summary>
		protected override void OnLayout(LayoutEventArgs e)
		{
			// The base layout runs first, so the children are docked before their heights are
			// summed.
			base.OnLayout(e);
			// Example: a visible 24-pixel menu strip plus a visible 25-pixel tool strip give 49; a
			// hidden strip adds 0.
			int height = 0;
			foreach (Control control in this.Controls)
			{
				if (control.Visible)
				{
					height += control.Height;
				}
			}
			this.Height = height;
		}

		public override bool PreProcessMessage(ref Message msg)
		{
			// Windows key-down message codes: a plain key press, and a press with Alt held or of
			// F10.
			const int WM_KEYDOWN = 0x100;
			const int WM_SYSKEYDOWN = 0x104;
			if ((msg.Msg == WM_KEYDOWN) || (msg.Msg == WM_SYSKEYDOWN))
			{
				// WParam carries the virtual-key code. Masking with KeyCode keeps only the key,
				// and the live modifier state is added, so Ctrl+O becomes Keys.O | Keys.Control,
				// the same form as the KeyBinding values it is compared with.
				Keys keys = (((Keys) (int) (long) msg.WParam) & Keys.KeyCode) | Control.ModifierKeys;
				if (this.PerformShortcut(keys))
				{
					// Returning true marks the message as handled, so it is not dispatched any
					// further.
					return true;
				}
			}
			// Keys that match no button go through normal processing.
			return base.PreProcessMessage(ref msg);
		}

		/// <summary>
		/// Clicks the first enabled, visible button of the menu and tool bars bound to the keys.
		/// A menu raises DropDown before its items are searched, so their state is current.
		/// </summary>
		internal bool PerformShortcut(Keys keys)
		{
			// A value with no key code, only modifier bits, can match no binding.
			if ((keys & Keys.KeyCode) == Keys.None)
			{
				return false;
			}
			foreach (ICommandBar commandBar in this.commandBars)
			{
				// Only strip bars are searched; context menu bars are skipped here and get their
				// shortcuts through MenuItem.Shortcut in MenuHost.
				if ((commandBar is StripCommandBar) && PerformShortcut(commandBar.Items, keys))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Searches depth first in item order, and the first match wins even if a later item has
		/// the same binding.
		/// </summary>
		private static bool PerformShortcut(ICommandBarItemCollection items, Keys keys)
		{
			foreach (ICommandBarItem item in items)
			{
				// A hidden or disabled menu is skipped together with everything beneath it.
				if (!item.Visible || !item.Enabled)
				{
					continue;
				}
				CommandBarMenu menu = item as CommandBarMenu;
				if (menu != null)
				{
					// Raising DropDown before the search lets its handlers add, enable or hide
					// items first, so the search sees their current state.
					menu.PerformDropDown();
					if (PerformShortcut(menu.Items, keys))
					{
						return true;
					}
				}
				ICommandBarButton button = item as ICommandBarButton;
				// The comparison is exact, modifiers included: a binding of Keys.O does not match
				// Keys.O | Keys.Control.
				if ((button != null) && (button.KeyBinding == keys))
				{
					button.PerformClick();
					return true;
				}
			}
			return false;
		}

		#region Items
		/// <summary>
		/// Adapts the library button to the interface: KeyBinding is stored in the piece's Shortcut
		/// and Value in its Tag.
		/// </summary>
		private sealed class CommandBarButton : System.Windows.Forms.CommandBarButton, ICommandBarButton
		{
			public CommandBarButton(string text, Image image, EventHandler clickHandler, Keys keyBinding) : base(image, text, clickHandler, keyBinding)
			{
			}

			public Keys KeyBinding
			{
				get {return this.Shortcut;}
				set {this.Shortcut = value;}
			}

			object ICommandBarItem.Value
			{
				get {return this.Tag;}
				set {this.Tag = value;}
			}

			public void PerformClick()
			{
				// Forwards to the piece's overload that takes event arguments.
				this.PerformClick(EventArgs.Empty);
			}
		}

		/// <summary>
		/// Clicking does not change Checked; the click handler sets it.
		/// </summary>
		private sealed class CommandBarCheckBox : CommandBarButtonBase, ICommandBarCheckBox
		{
			/// <summary>
			/// Backing value for Checked; it starts false.
			/// </summary>
			private bool isChecked;

			public CommandBarCheckBox(string text, Image image, Keys keyBinding) : base(image, text)
			{
				this.Shortcut = keyBinding;
			}

			public bool Checked
			{
				get {return this.isChecked;}
				set
				{
					// PropertyChanged is raised only on a real change, so views are redrawn only
					// when the state actually differs.
					if (value != this.isChecked)
					{
						this.isChecked = value;
						this.OnPropertyChanged(new PropertyChangedEventArgs("Checked"));
					}
				}
			}

			public Keys KeyBinding
			{
				get {return this.Shortcut;}
				set {this.Shortcut = value;}
			}

			object ICommandBarItem.Value
			{
				get {return this.Tag;}
				set {this.Tag = value;}
			}

			public void PerformClick()
			{
				this.PerformClick(EventArgs.Empty);
			}
		}

		/// <summary>
		/// Combo box item: it has no key binding, and it exposes the ComboBox it hosts.
		/// </summary>
		private sealed class CommandBarComboBox : System.Windows.Forms.CommandBarComboBox, ICommandBarComboBox
		{
			public CommandBarComboBox(string text, ComboBox comboBox) : base(text, comboBox)
			{
			}

			ComboBox ICommandBarComboBox.ComboBox
			{
				get {return this.ComboBox;}
			}

			object ICommandBarItem.Value
			{
				get {return this.Tag;}
				set {this.Tag = value;}
			}

			public void PerformClick()
			{
				this.PerformClick(EventArgs.Empty);
			}
		}

		/// <summary>
		/// Wraps the sealed separator piece, whose text is always "-".
		/// </summary>
		private sealed class CommandBarSeparator : ICommandBarSeparator
		{
			/// <summary>
			/// The wrapped piece; GetPiece hands it to the hosts so they subscribe to its
			/// PropertyChanged.
			/// </summary>
			internal readonly System.Windows.Forms.CommandBarSeparator Piece = new System.Windows.Forms.CommandBarSeparator();

			public bool Enabled
			{
				get {return this.Piece.Enabled;}
				set {this.Piece.Enabled = value;}
			}

			public Image Image
			{
				get {return this.Piece.Image;}
				set {this.Piece.Image = value;}
			}

			public string Text
			{
				get {return this.Piece.Text;}
				// Setting Text has no effect.
				set {}
			}

			public object Value
			{
				get {return this.Piece.Tag;}
				set {this.Piece.Tag = value;}
			}

			public bool Visible
			{
				get {return this.Piece.Visible;}
				set {this.Piece.Visible = value;}
			}

			/// <summary>
			/// Subscriptions go straight to the piece, so a view hears about the piece's own
			/// changes.
			/// </summary>
			public event PropertyChangedEventHandler PropertyChanged
			{
				add {this.Piece.PropertyChanged += value;}
				remove {this.Piece.PropertyChanged -= value;}
			}
		}

		/// <summary>
		/// A submenu: an item that is also a bar. DropDown is raised just before it opens.
		/// </summary>
		private sealed class CommandBarMenu : CommandBarItem, ICommandBarMenu
		{
			private string identifier;
			/// <summary>
			/// These child items are only kept here until a host attaches this collection to a
			/// drop-down or submenu view.
			/// </summary>
			private CommandBarItemCollection items = new CommandBarItemCollection();

			public CommandBarMenu(string identifier, string text, Image image) : base(image, text)
			{
				this.identifier = identifier;
			}

			public event EventHandler DropDown;

			/// <summary>
			/// Raised when a strip drop-down opens, when a context submenu pops up and during a
			/// shortcut search; it does nothing without subscribers.
			/// </summary>
			internal void PerformDropDown()
			{
				if (this.DropDown != null)
				{
					this.DropDown(this, EventArgs.Empty);
				}
			}

			public string Identifier
			{
				get {return this.identifier;}
				set {this.identifier = value;}
			}

			public ICommandBarItemCollection Items
			{
				get {return this.items;}
			}

			object ICommandBarItem.Value
			{
				get {return this.Tag;}
				set {this.Tag = value;}
			}
		}

		/// <summary>
		/// A separator wraps its piece rather than deriving from CommandBarItem, so its piece is
		/// returned instead. Every other item must derive from CommandBarItem, or the cast throws
		/// InvalidCastException.
		/// </summary>
		private static CommandBarItem GetPiece(ICommandBarItem item)
		{
			CommandBarSeparator separator = item as CommandBarSeparator;
			return (separator != null) ? separator.Piece : (CommandBarItem) item;
		}
		#endregion

		#region Views
		/// <summary>
		/// Shows the items of one collection, in the same order, in a strip or a menu.
		/// </summary>
		private interface IItemHost
		{
			/// <summary>
			/// The index is the same one the item collection uses, so the views stay in the
			/// collection's order.
			/// </summary>
			void Insert(int index, ICommandBarItem item);
			void RemoveAt(int index);
		}

		/// <summary>
		/// Items of a menu bar, a tool bar or a drop-down of either. Buttons and check boxes show
		/// as menu items in menus and as tool buttons on tool bars.
		/// </summary>
		private sealed class StripHost : IItemHost
		{
			private ToolStripItemCollection views;
			/// <summary>
			/// True for a menu strip or a drop-down, where buttons and check boxes become menu
			/// items instead of tool buttons.
			/// </summary>
			private bool menu;

			public StripHost(ToolStripItemCollection views, bool menu)
			{
				this.views = views;
				this.menu = menu;
			}

			public void Insert(int index, ICommandBarItem item)
			{
				ToolStripItem view;
				// The checks run in this order: separator, submenu, combo box, and then a button
				// or check box chosen by the host kind.
				if (item is ICommandBarSeparator)
				{
					view = new ToolStripSeparator();
				}
				else if (item is CommandBarMenu)
				{
					CommandBarMenu commandBarMenu = (CommandBarMenu) item;
					ToolStripMenuItem menuView = new ToolStripMenuItem();
					((CommandBarItemCollection) commandBarMenu.Items).Attach(new StripHost(menuView.DropDownItems, true));
					// Opening the drop-down raises the menu's DropDown, so handlers can update the
					// items before they are shown.
					menuView.DropDownOpening += delegate { commandBarMenu.PerformDropDown(); };
					view = menuView;
				}
				else if (item is ICommandBarComboBox)
				{
					// The combo box itself is hosted as a control in the strip.
					view = new ToolStripControlHost(((ICommandBarComboBox) item).ComboBox);
				}
				else if (this.menu)
				{
					view = new ToolStripMenuItem();
				}
				else
				{
					view = new ToolStripButton();
				}
				ICommandBarControl control = item as ICommandBarControl;
				// Combo boxes get no click forwarding; every other clickable item passes a view
				// click on to its PerformClick.
				if ((control != null) && !(item is ICommandBarComboBox))
				{
					view.Click += delegate { control.PerformClick(); };
				}
				// Each change of the piece reapplies all properties to this view.
				GetPiece(item).PropertyChanged += delegate { Update(view, item); };
				// The first Update fills the view before it is added to the strip.
				Update(view, item);
				this.views.Insert(index, view);
			}

			public void RemoveAt(int index)
			{
				this.views.RemoveAt(index);
			}

			private static void Update(ToolStripItem view, ICommandBarItem item)
			{
				// Available holds the item's own visibility, whereas reading Visible reports false
				// whenever the strip itself is not shown.
				view.Available = item.Visible;
				view.Enabled = item.Enabled;
				// Separators and hosted controls take only visibility and enabled state; text,
				// image and checks do not apply to them.
				if ((view is ToolStripSeparator) || (view is ToolStripControlHost))
				{
					return;
				}
				view.Text = item.Text;
				view.Image = item.Image;
				ICommandBarButton button = item as ICommandBarButton;
				ICommandBarCheckBox checkBox = item as ICommandBarCheckBox;
				ToolStripMenuItem menuItem = view as ToolStripMenuItem;
				if (menuItem != null)
				{
					// Only shown: the keys are handled by CommandBarManager.PreProcessMessage.
					menuItem.ShortcutKeyDisplayString = ((button == null) || (button.KeyBinding == Keys.None)) ? null : new KeysConverter().ConvertToString(button.KeyBinding);
					menuItem.Checked = (checkBox != null) && checkBox.Checked;
				}
				ToolStripButton toolButton = view as ToolStripButton;
				if (toolButton != null)
				{
					// A tool button shows only its image when it has one, and otherwise its text.
					toolButton.DisplayStyle = (item.Image != null) ? ToolStripItemDisplayStyle.Image : ToolStripItemDisplayStyle.Text;
					// Mnemonic ampersands are removed from the tooltip: "&Open" becomes "Open".
					toolButton.ToolTipText = (item.Text == null) ? null : item.Text.Replace("&", string.Empty);
					toolButton.Checked = (checkBox != null) && checkBox.Checked;
				}
			}
		}

		/// <summary>
		/// Items of a context menu or of a submenu in it. Shortcuts are given to the menu items
		/// when Windows Forms has a Shortcut value for the keys, so the menu's owner handles them.
		/// </summary>
		private sealed class MenuHost : IItemHost
		{
			/// <summary>
			/// The context menu or submenu item collection that the views are added to.
			/// </summary>
			private Menu.MenuItemCollection views;

			public MenuHost(Menu.MenuItemCollection views)
			{
				this.views = views;
			}

			public void Insert(int index, ICommandBarItem item)
			{
				// Context menus cannot host a combo box, so one is rejected with
				// NotSupportedException.
				if (item is ICommandBarComboBox)
				{
					throw new NotSupportedException();
				}
				// Every item becomes a MenuItem, including a separator, which shows as a separator
				// line because its text is "-".
				MenuItem view = new MenuItem();
				CommandBarMenu commandBarMenu = item as CommandBarMenu;
				if (commandBarMenu != null)
				{
					((CommandBarItemCollection) commandBarMenu.Items).Attach(new MenuHost(view.MenuItems));
					// Popup raises DropDown just before the submenu shows, so handlers can refresh
					// its items first.
					view.Popup += delegate { commandBarMenu.PerformDropDown(); };
				}
				ICommandBarControl control = item as ICommandBarControl;
				if (control != null)
				{
					view.Click += delegate { control.PerformClick(); };
				}
				GetPiece(item).PropertyChanged += delegate { Update(view, item); };
				Update(view, item);
				// Adds at the given position, which keeps the menu in the collection's order.
				this.views.Add(index, view);
			}

			public void RemoveAt(int index)
			{
				this.views.RemoveAt(index);
			}

			private static void Update(MenuItem view, ICommandBarItem item)
			{
				view.Text = item.Text;
				view.Visible = item.Visible;
				view.Enabled = item.Enabled;
				ICommandBarCheckBox checkBox = item as ICommandBarCheckBox;
				view.Checked = (checkBox != null) && checkBox.Checked;
				ICommandBarButton button = item as ICommandBarButton;
				// A Shortcut is set only when the key value equals a defined member. For example,
				// Keys.Control | Keys.O has the value of Shortcut.CtrlO. For a key value that is
				// not a member, the previous Shortcut stays.
				if ((button != null) && Enum.IsDefined(typeof(Shortcut), (int) button.KeyBinding))
				{
					view.Shortcut = (Shortcut) (int) button.KeyBinding;
				}
			}
		}
		#endregion

		#region Bars
		/// <summary>
		/// The list behind the item and bar collections.
		/// </summary>
		private abstract class ListCollection : ICollection
		{
			/// <summary>
			/// Shared by both derived collections, which add the typed operations.
			/// </summary>
			protected ArrayList items = new ArrayList();

			public int Count
			{
				get {return this.items.Count;}
			}

			public bool IsSynchronized
			{
				// Not synchronized; callers must lock on SyncRoot themselves.
				get {return false;}
			}

			public object SyncRoot
			{
				get {return this.items.SyncRoot;}
			}

			public void CopyTo(Array array, int index)
			{
				this.items.CopyTo(array, index);
			}

			public IEnumerator GetEnumerator()
			{
				return this.items.GetEnumerator();
			}
		}
		/// <summary>
		/// The ordered items of a bar or menu. Until a view is attached they are only kept here.
		/// </summary>
		private sealed class CommandBarItemCollection : ListCollection, ICommandBarItemCollection
		{
			/// <summary>
			/// Null until Attach, and while it is null changes stay only in the list.
			/// </summary>
			private IItemHost host;

			/// <summary>
			/// Replays the items already held into the host, in order. After that, Insert and
			/// RemoveAt mirror each change into it.
			/// </summary>
			internal void Attach(IItemHost host)
			{
				this.host = host;
				for (int i = 0; i < this.items.Count; i++)
				{
					host.Insert(i, (ICommandBarItem) this.items[i]);
				}
			}

			public void Add(ICommandBarItem value)
			{
				// Appending goes through Insert, so an attached host also receives the new item.
				this.Insert(this.items.Count, value);
			}

			public ICommandBarButton AddButton(string caption, EventHandler clickHandler)
			{
				return this.InsertButton(this.items.Count, caption, null, clickHandler, Keys.None);
			}

			public ICommandBarButton AddButton(string caption, Image image, EventHandler clickHandler)
			{
				return this.InsertButton(this.items.Count, caption, image, clickHandler, Keys.None);
			}

			public ICommandBarButton AddButton(string caption, EventHandler clickHandler, Keys keyBinding)
			{
				return this.InsertButton(this.items.Count, caption, null, clickHandler, keyBinding);
			}

			public ICommandBarButton AddButton(string caption, Image image, EventHandler clickHandler, Keys keyBinding)
			{
				return this.InsertButton(this.items.Count, caption, image, clickHandler, keyBinding);
			}

			public ICommandBarCheckBox AddCheckBox(string caption)
			{
				return this.AddCheckBox(caption, null, Keys.None);
			}

			public ICommandBarCheckBox AddCheckBox(string caption, Image image)
			{
				return this.AddCheckBox(caption, image, Keys.None);
			}

			public ICommandBarCheckBox AddCheckBox(string caption, Keys keyBinding)
			{
				return this.AddCheckBox(caption, null, keyBinding);
			}

			public ICommandBarCheckBox AddCheckBox(string caption, Image image, Keys keyBinding)
			{
				CommandBarCheckBox checkBox = new CommandBarCheckBox(caption, image, keyBinding);
				this.Add(checkBox);
				return checkBox;
			}

			public ICommandBarComboBox AddComboBox(string caption, ComboBox comboBox)
			{
				CommandBarComboBox item = new CommandBarComboBox(caption, comboBox);
				this.Add(item);
				return item;
			}

			public ICommandBarMenu AddMenu(string identifier, string caption)
			{
				return this.AddMenu(identifier, caption, null);
			}

			public ICommandBarMenu AddMenu(string identifier, string caption, Image image)
			{
				CommandBarMenu menu = new CommandBarMenu(identifier, caption, image);
				this.Add(menu);
				return menu;
			}

			/// <summary>
			/// Each value must be an ICommandBarItem, or the cast in the foreach throws partway
			/// through, leaving the values before it already added.
			/// </summary>
			public void AddRange(ICollection values)
			{
				foreach (ICommandBarItem value in values)
				{
					this.Add(value);
				}
			}

			public ICommandBarSeparator AddSeparator()
			{
				return this.InsertSeparator(this.items.Count);
			}

			public void Clear()
			{
				// Removing from the end one at a time keeps the host's views removed in step, and
				// no remaining index shifts.
				while (this.items.Count > 0)
				{
					this.RemoveAt(this.items.Count - 1);
				}
			}

			public bool Contains(ICommandBarItem item)
			{
				return this.items.Contains(item);
			}

			public int IndexOf(ICommandBarItem item)
			{
				return this.items.IndexOf(item);
			}

			public void Insert(int index, ICommandBarItem value)
			{
				// The list is updated first, so a bad index throws from the ArrayList before the
				// host is touched; then both sides hold the item at the same index.
				this.items.Insert(index, value);
				if (this.host != null)
				{
					this.host.Insert(index, value);
				}
			}

			public ICommandBarButton InsertButton(int index, string caption, EventHandler clickHandler)
			{
				return this.InsertButton(index, caption, null, clickHandler, Keys.None);
			}

			public ICommandBarButton InsertButton(int index, string caption, Image image, EventHandler clickHandler)
			{
				return this.InsertButton(index, caption, image, clickHandler, Keys.None);
			}

			public ICommandBarButton InsertButton(int index, string caption, EventHandler clickHandler, Keys keyBinding)
			{
				return this.InsertButton(index, caption, null, clickHandler, keyBinding);
			}

			public ICommandBarButton InsertButton(int index, string caption, Image image, EventHandler clickHandler, Keys keyBinding)
			{
				CommandBarButton button = new CommandBarButton(caption, image, clickHandler, keyBinding);
				this.Insert(index, button);
				return button;
			}

			public ICommandBarCheckBox InsertCheckBox(int index, string caption)
			{
				CommandBarCheckBox checkBox = new CommandBarCheckBox(caption, null, Keys.None);
				this.Insert(index, checkBox);
				return checkBox;
			}

			public ICommandBarMenu InsertMenu(int index, string identifier, string caption)
			{
				CommandBarMenu menu = new CommandBarMenu(identifier, caption, null);
				this.Insert(index, menu);
				return menu;
			}

			public ICommandBarSeparator InsertSeparator(int index)
			{
				CommandBarSeparator separator = new CommandBarSeparator();
				this.Insert(index, separator);
				return separator;
			}

			public void Remove(ICommandBarItem item)
			{
				// An item that is not in the collection is ignored.
				int index = this.items.IndexOf(item);
				if (index != -1)
				{
					this.RemoveAt(index);
				}
			}

			public void RemoveAt(int index)
			{
				// The list item and the view are removed at the same index, so the two stay
				// aligned.
				this.items.RemoveAt(index);
				if (this.host != null)
				{
					this.host.RemoveAt(index);
				}
			}

			public ICommandBarItem this[int index]
			{
				get {return (ICommandBarItem) this.items[index];}
			}
		}

		/// <summary>
		/// A menu bar (its items show as menus) or a tool bar, drawn by a strip in the manager.
		/// </summary>
		private sealed class StripCommandBar : ICommandBar
		{
			private string identifier;
			private CommandBarItemCollection items = new CommandBarItemCollection();
			/// <summary>
			/// CommandBarCollection reads this strip to add it to, or remove it from, the manager's
			/// controls.
			/// </summary>
			internal readonly ToolStrip Strip;

			public StripCommandBar(string identifier, ToolStrip strip)
			{
				this.identifier = identifier;
				this.Strip = strip;
				// Top docking makes strips stack vertically inside the manager.
				this.Strip.Dock = DockStyle.Top;
				// A MenuStrip makes the host show buttons as menu items; any other strip shows
				// them as tool buttons.
				this.items.Attach(new StripHost(strip.Items, strip is MenuStrip));
			}

			public string Identifier
			{
				get {return this.identifier;}
				set {this.identifier = value;}
			}

			public ICommandBarItemCollection Items
			{
				get {return this.items;}
			}
		}

		private sealed class ContextMenuCommandBar : ContextMenu, ICommandBar
		{
			private string identifier;
			private CommandBarItemCollection items = new CommandBarItemCollection();

			public ContextMenuCommandBar(string identifier)
			{
				this.identifier = identifier;
				// The context menu's own MenuItems become the views of this bar's items.
				this.items.Attach(new MenuHost(this.MenuItems));
			}

			public string Identifier
			{
				get {return this.identifier;}
				set {this.identifier = value;}
			}

			public ICommandBarItemCollection Items
			{
				get {return this.items;}
			}
		}

		private sealed class CommandBarCollection : ListCollection, ICommandBarCollection
		{
			private CommandBarManager manager;

			public CommandBarCollection(CommandBarManager manager)
			{
				this.manager = manager;
			}

			/// <summary>
			/// Takes only bars this manager made. A strip goes below the strips already shown.
			/// </summary>
			public int Add(ICommandBar commandBar)
			{
				// Only bars made by this manager are accepted, because the shortcut search and
				// strip placement rely on these two types.
				if (!(commandBar is StripCommandBar) && !(commandBar is ContextMenuCommandBar))
				{
					throw new NotSupportedException();
				}
				StripCommandBar stripBar = commandBar as StripCommandBar;
				if (stripBar != null)
				{
					this.manager.Controls.Add(stripBar.Strip);
					// Top-docked controls are laid out from the highest child index down to 0, so
					// index 0 is docked last and takes the lowest position among the strips.
					this.manager.Controls.SetChildIndex(stripBar.Strip, 0);
				}
				// Returns the bar's position in the list.
				return this.items.Add(commandBar);
			}

			public ICommandBar AddContextMenu(string identifier)
			{
				ICommandBar commandBar = new ContextMenuCommandBar(identifier);
				this.Add(commandBar);
				return commandBar;
			}

			public ICommandBar AddMenuBar(string identifier)
			{
				ICommandBar commandBar = new StripCommandBar(identifier, new MenuStrip());
				this.Add(commandBar);
				return commandBar;
			}

			public ICommandBar AddToolBar(string identifier)
			{
				ToolStrip strip = new ToolStrip();
				// Tool bars are shown without a grip.
				strip.GripStyle = ToolStripGripStyle.Hidden;
				ICommandBar commandBar = new StripCommandBar(identifier, strip);
				this.Add(commandBar);
				return commandBar;
			}

			public void Clear()
			{
				// Bars are removed from the end, each through RemoveAt, so their strips also leave
				// the manager's controls.
				while (this.items.Count > 0)
				{
					this.RemoveAt(this.items.Count - 1);
				}
			}

			public bool Contains(ICommandBar commandBar)
			{
				return this.items.Contains(commandBar);
			}

			public int IndexOf(ICommandBar commandBar)
			{
				return this.items.IndexOf(commandBar);
			}

			public void Remove(ICommandBar commandBar)
			{
				int index = this.items.IndexOf(commandBar);
				if (index != -1)
				{
					this.RemoveAt(index);
				}
			}

			public void RemoveAt(int index)
			{
				// A strip bar's strip is also taken out of the manager's controls; a context menu
				// bar is removed only from the list.
				StripCommandBar stripBar = this.items[index] as StripCommandBar;
				if (stripBar != null)
				{
					this.manager.Controls.Remove(stripBar.Strip);
				}
				this.items.RemoveAt(index);
			}

			/// <summary>
			/// Looks through the bars first and then through their menus, at any depth; null when
			/// no bar or menu has the identifier.
			/// </summary>
			public ICommandBar this[string identifier]
			{
				get {return Find(this.items, identifier);}
			}

			/// <summary>
			/// At each level, direct children are checked before any subtree. Entries that are not
			/// ICommandBar, such as buttons and separators, are neither matched nor searched.
			/// </summary>
			private static ICommandBar Find(ICollection collection, string identifier)
			{
				foreach (object item in collection)
				{
					ICommandBar commandBar = item as ICommandBar;
					if ((commandBar != null) && (commandBar.Identifier == identifier))
					{
						return commandBar;
					}
				}
				foreach (object item in collection)
				{
					ICommandBar commandBar = item as ICommandBar;
					// Recurses into each bar's items in order, and the first subtree that yields a
					// match wins.
					ICommandBar result = (commandBar == null) ? null : Find(commandBar.Items, identifier);
					if (result != null)
					{
						return result;
					}
				}
				return null;
			}

			public ICommandBar this[int index]
			{
				get {return (ICommandBar) this.items[index];}
			}
		}
		#endregion
	}
}
