/*
 * Maps the command-bar interfaces onto classic Windows Forms menus. Bars are MainMenu or
 * ContextMenu subclasses, and menu, button and separator items are MenuItem subclasses. The
 * manager owns one FormCommandBarCollection bound to a form, and AddMenuBar installs its bar as
 * that form's Menu. Each bar or submenu owns a CommandBarItemCollection, which adds every MenuItem
 * it receives to the owning Menu's MenuItems so the item list and the visible menu stay in step.
 * Items hide MenuItem's Text, Enabled and Visible so that changes made through them raise
 * PropertyChanged, and lookup by identifier checks bars first and then descends into their items.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

namespace Reflector.Common
{
	/// <summary>
	/// Entry point for callers: the collection is created once in the constructor, so every read of
	/// CommandBars returns that same instance for the form.
	/// </summary>
	internal class CommandBarManager2 : ICommandBarManager
	{
		private FormCommandBarCollection commandBars;

		public CommandBarManager2(Form form)
		{
            this.commandBars = new FormCommandBarCollection(form);
		}

		public ICommandBarCollection CommandBars
		{
			get {return this.commandBars;}
		}

		/// <summary>
		/// Context menu bar; AddContextMenu records it in the bar list but does not attach it to
		/// the form or to any control.
		/// </summary>
		private class ContextMenuCommandBar : ContextMenu, ICommandBar
		{
			public ContextMenuCommandBar()
			{
                // Passing this makes every item added to Items also become a child MenuItem of
                // this ContextMenu.
                this.itemCollection = new CommandBarItemCollection(this);
			}

			public string Identifier
			{
				get {return this.identifier;}
				set {this.identifier = value;}
			}

			public ICommandBarItemCollection Items
			{
				get {return this.itemCollection;}
			}

            private string identifier;
            private ICommandBarItemCollection itemCollection;
        }

		/// <summary>
		/// Bar used as the form's main menu; AddMenuBar relies on it deriving from MainMenu when it
		/// casts it and assigns it to Form.Menu.
		/// </summary>
		private class MainMenuCommandBar : MainMenu, ICommandBar
		{
			public MainMenuCommandBar()
			{
                this.itemCollection = new CommandBarItemCollection(this);
			}

			public string Identifier
			{
				get {return this.identifier;}
				set {this.identifier = value;}
			}

			public ICommandBarItemCollection Items
			{
				get {return this.itemCollection;}
			}

			private string identifier;
			private ICommandBarItemCollection itemCollection;
		}

		/// <summary>
		/// Submenu item: its own Items become children of this MenuItem, and because it is itself a
		/// MenuItem it can be nested inside any other item collection.
		/// </summary>
		private class CommandBarMenu : CommandBarItemBase, ICommandBarMenu
		{
			public CommandBarMenu()
			{
                this.itemCollection = new CommandBarItemCollection(this);
			}

			protected virtual void OnDropDown(EventArgs e)
			{
				if (this.DropDown != null)
				{
					this.DropDown(this, e);
				}
			}
			
			/// <summary>
			/// Runs the base popup handling first and then raises DropDown, so handlers run each
			/// time the submenu is about to open and can refresh its items before they show.
			/// </summary>
			protected override void OnPopup(EventArgs e)
			{
				base.OnPopup(e);
				this.OnDropDown(e);
			}
			
			public event EventHandler DropDown;

			public string Identifier
			{
				get {return this.identifier;}
				set {this.identifier = value;}
			}

			public ICommandBarItemCollection Items
			{
				get {return this.itemCollection;}
			}

			private string identifier;
			private ICommandBarItemCollection itemCollection;
		}

		/// <summary>
		/// Windows Forms draws a MenuItem whose text is a single hyphen as a separator line, so no
		/// other state is needed.
		/// </summary>
		private sealed class CommandBarSeparator : CommandBarItemBase, ICommandBarSeparator
		{
			public CommandBarSeparator() : base("-")
			{
			}
		}

		/// <summary>
		/// Routes the interface's Click event and PerformClick to the MenuItem members of the same
		/// names, so interface callers and real menu clicks share one event.
		/// </summary>
		private class CommandBarControl2 : CommandBarItemBase, ICommandBarControl
		{
			event EventHandler ICommandBarControl.Click
			{
				add {this.Click += value;}
				remove {this.Click -= value;}
			}

			void ICommandBarControl.PerformClick()
			{
				this.PerformClick();
			}
		}

		private class CommandBarButton : CommandBarControl2, ICommandBarButton
		{
			/// <summary>
			/// Maps Keys to the MenuItem Shortcut by numeric value. The setter applies only values
			/// that are defined members of Shortcut: Keys.None (0) becomes Shortcut.None and
			/// Keys.Control | Keys.C matches Shortcut.CtrlC. A combination with no Shortcut member
			/// leaves the previous shortcut unchanged, without error. The getter casts back, so it
			/// returns whatever shortcut is currently set.
			/// </summary>
			public Keys KeyBinding
			{
				get {return (Keys)this.Shortcut;}
				set
				{
					int keyValue = (int)(value);
					if (Enum.IsDefined(typeof(Shortcut), keyValue))
					{
						this.Shortcut = (Shortcut)keyValue;
					}
				}
			}

			/// <summary>
			/// Re-implements the interface event on this class so that ICommandBarControl.Click on
			/// a button still forwards to MenuItem.Click.
			/// </summary>
			event EventHandler ICommandBarControl.Click
			{
				add {this.Click += value;}
				remove {this.Click -= value;}
			}
		}

		/// <summary>
		/// Base for every item type here. The new Text, Enabled and Visible properties and the
		/// explicit ICommandBarItem members follow one rule: write to the MenuItem and raise
		/// PropertyChanged only when the value actually changes, so setting the same value twice
		/// notifies once. Code that holds the object as a plain MenuItem reaches the base
		/// properties and raises no event.
		/// </summary>
		private class CommandBarItemBase : MenuItem, ICommandBarItem, INotifyPropertyChanged
		{
			protected CommandBarItemBase()
			{
			}

			/// <summary>
			/// Sets the text at construction, before any handler can subscribe, so the change
			/// notification reaches nobody.
			/// </summary>
			protected CommandBarItemBase(string text)
			{
				this.Text = text;
			}

			protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
			{
                if (this.PropertyChanged != null)
                {
                    this.PropertyChanged(this, e);
                }
			}

            new public bool Enabled
            {
                get
                {
                    return base.Enabled;
                }
                set
                {
                    if (base.Enabled != value)
                    {
                        base.Enabled = value;
                        this.OnPropertyChanged(new PropertyChangedEventArgs("Enabled"));
                    }
                }
            }

			/// <summary>
			/// Image and Value live in fields of this class, not on the MenuItem. Because they are
			/// private, outside code reaches them only through the ICommandBarItem members below,
			/// which read and write the same fields.
			/// </summary>
			new private Image Image
			{
				get {return this.imageValue;}
				set
                {
                    if (value != this.imageValue)
                    {
                        this.imageValue = value;
                        this.OnPropertyChanged(new PropertyChangedEventArgs("Image"));
                    }
                }
            }

			bool ICommandBarItem.Enabled
			{
				get
				{
                    return base.Enabled;
				}
				set
				{
                    if (base.Enabled != value)
                    {
                        base.Enabled = value;
                        this.OnPropertyChanged(new PropertyChangedEventArgs("Enabled"));
                    }
				}
			}
			
			Image ICommandBarItem.Image
			{
				get {return this.imageValue;}
				set
                {
                    if (value != this.imageValue)
                    {
                        this.imageValue = value;
                        this.OnPropertyChanged(new PropertyChangedEventArgs("Image"));
                    }
                }
            }

			string ICommandBarItem.Text
			{
				get
				{
                    return base.Text;
				}
				set
				{
                    if (value != base.Text)
                    {
                        base.Text = value;
                        this.OnPropertyChanged(new PropertyChangedEventArgs("Text"));
                    }
				}
			}

			/// <summary>
			/// Value holds any object the caller chooses; unlike the other members it raises no
			/// PropertyChanged.
			/// </summary>
			object ICommandBarItem.Value
			{
				get {return this.valueValue;}
				set {this.valueValue = value;}
			}

			bool ICommandBarItem.Visible
			{
				get
				{
                    return base.Visible;
				}
				set
				{
                    if (value != base.Visible)
                    {
                        base.Visible = value;
                        this.OnPropertyChanged(new PropertyChangedEventArgs("Visible"));
                    }
				}
			}

            new public string Text
            {
                get
                {
                    return base.Text;
                }
                set
                {
                    if (value != base.Text)
                    {
                        base.Text = value;
                        this.OnPropertyChanged(new PropertyChangedEventArgs("Text"));
                    }
                }
            }

            new private object Value
            {
                get { return this.valueValue; }
                set { this.valueValue = value; }
            }

            new public bool Visible
            {
                get
                {
                    return base.Visible;
                }
                set
                {
                    if (value != base.Visible)
                    {
                        base.Visible = value;
                        this.OnPropertyChanged(new PropertyChangedEventArgs("Visible"));
                    }
                }
            }

			public event PropertyChangedEventHandler PropertyChanged;

			private object valueValue;
			private Image imageValue;
		}

		/// <summary>
		/// Keeps an ordered list of ICommandBarItem alongside the owning Menu's MenuItems. Add and
		/// Insert write to both, except that an item which is not a MenuItem goes only to the list.
		/// </summary>
		private class CommandBarItemCollection : ICommandBarItemCollection, ICollection
		{
			internal CommandBarItemCollection(Menu menu)
			{
				this.menu = menu;
				this.items = new ArrayList(0);
			}

			public void Add(ICommandBarItem value)
			{
				this.items.Add(value);
				MenuItem item = value as MenuItem;
				if (item != null)
				{
					this.menu.MenuItems.Add(item);
				}
			}

			public ICommandBarButton AddButton(string text, EventHandler handler)
			{
				return this.AddButton(text, handler, Keys.None);
			}
			
			public ICommandBarButton AddButton(string text, Image image, EventHandler handler)
			{
				return this.AddButton(text, image, handler, Keys.None);
			}
			
			public ICommandBarButton AddButton(string text, EventHandler handler, Keys keyBinding)
			{
				return this.AddButton(text, null, handler, keyBinding);
			}
			
			/// <summary>
			/// Sets the text, click handler and key binding before adding, so the item enters the
			/// menu fully configured; a null handler leaves Click without subscribers.
			/// </summary>
			public ICommandBarButton AddButton(string text, Image image, EventHandler handler, Keys keyBinding)
			{
				CommandBarButton item = new CommandBarButton();
				item.Text = text;
				item.Click += handler;
				item.KeyBinding = keyBinding;
				this.Add(item);
				return item;
			}

			public ICommandBarCheckBox AddCheckBox(string text)
			{
				throw new NotSupportedException();
			}
			public ICommandBarCheckBox AddCheckBox(string text, Image image)
			{
				throw new NotSupportedException();
			}
			public ICommandBarCheckBox AddCheckBox(string text, Keys keyBinding)
			{
				throw new NotSupportedException();
			}
			public ICommandBarCheckBox AddCheckBox(string text, Image image, Keys keyBinding)
			{
				throw new NotSupportedException();
			}
			public ICommandBarComboBox AddComboBox(string identifier, ComboBox comboBox)
			{
				throw new NotSupportedException();
			}
			/// <summary>
			/// Creates a submenu whose own children are added through the returned
			/// ICommandBarMenu.Items.
			/// </summary>
			public ICommandBarMenu AddMenu(string identifier, string text)
			{
				CommandBarMenu menu = new CommandBarMenu();
				menu.Identifier = identifier;
				menu.Text = text;
				this.Add(menu);
				return menu;
			}
			public ICommandBarMenu AddMenu(string identifier, string text, Image image)
			{
				throw new NotSupportedException();
			}
			public void AddRange(ICollection value)
			{
				// Every element must be a CommandBarItemBase, or the cast throws.
				foreach (CommandBarItemBase item in value)
				{
					this.Add(item);
				}
			}
			public ICommandBarSeparator AddSeparator()
			{
				ICommandBarSeparator item = new CommandBarSeparator();
				this.Add(item);
				return item;
			}
			/// <summary>
			/// Removes from the front one item at a time through RemoveAt, so the list and the
			/// menu's MenuItems shrink together; on an empty collection the loop does nothing.
			/// </summary>
			public void Clear()
			{
				while (this.Count > 0)
				{
					this.RemoveAt(0);
				}
			}
			public bool Contains(ICommandBarItem value)
			{
				return this.items.Contains(value);
			}
			public void CopyTo(Array array, int index)
			{
				this.items.CopyTo(array, index);
			}
			public IEnumerator GetEnumerator()
			{
				return this.items.GetEnumerator();
			}
			public int IndexOf(ICommandBarItem value)
			{
				return this.items.IndexOf(value);
			}
			/// <summary>
			/// Inserts at the same index in the menu, which keeps the two positions aligned while
			/// every earlier item also went to the menu.
			/// </summary>
			public void Insert(int index, ICommandBarItem value)
			{
				this.items.Insert(index, value);
				MenuItem item = value as MenuItem;
				if (item != null)
				{
					this.menu.MenuItems.Add(index, item);
				}
			}
			/// <summary>
			/// Base of the InsertButton overloads. The longer overloads call this one and then set
			/// KeyBinding and Image on the already-inserted item. For example, the five-argument
			/// form inserts the button, sets the key binding, then sets the image, raising Image's
			/// PropertyChanged.
			/// </summary>
			public ICommandBarButton InsertButton(int index, string text, EventHandler handler)
			{
				CommandBarButton item = new CommandBarButton();
				item.Text = text;
				item.Click += handler;
				this.Insert(index, item);
				return item;
			}
			public ICommandBarButton InsertButton(int index, string text, Image image, EventHandler handler)
			{
				ICommandBarButton item = this.InsertButton(index, text, handler);
				item.Image = image;
				return item;
			}
			public ICommandBarButton InsertButton(int index, string text, EventHandler handler, Keys keyBinding)
			{
				ICommandBarButton item = this.InsertButton(index, text, handler);
				item.KeyBinding = keyBinding;
				return item;
			}
			public ICommandBarButton InsertButton(int index, string text, Image image, EventHandler handler, Keys keyBinding)
			{
				ICommandBarButton item = this.InsertButton(index, text, handler, keyBinding);
				item.Image = image;
				return item;
			}

			public ICommandBarCheckBox InsertCheckBox(int index, string identifier)
			{
			    return null;
			}
			public ICommandBarMenu InsertMenu(int index, string identifier, string text)
			{
				CommandBarMenu menu = new CommandBarMenu();
				menu.Identifier = identifier;
				menu.Text = text;
				this.Insert(index, menu);
				return menu;
			}
			
			public ICommandBarSeparator InsertSeparator(int index)
			{
				CommandBarSeparator item = new CommandBarSeparator();
				this.Insert(index, item);
				return item;
			}
			
			public void Remove(ICommandBarItem value)
			{
				this.items.Remove(value);
				MenuItem item = value as MenuItem;
				if (item != null)
				{
					this.menu.MenuItems.Remove(item);
				}
			}
			/// <summary>
			/// Removes the same position from the list and from the menu's MenuItems, relying on
			/// the two staying aligned, as Add and Insert keep them for MenuItem items.
			/// </summary>
			public void RemoveAt(int index)
			{
				this.items.RemoveAt(index);
				this.menu.MenuItems.RemoveAt(index);
			}
			public int Count
			{
				get {return this.items.Count;}
			}
			public bool IsSynchronized
			{
				get {return false;}
			}
			/// <summary>
			/// Read-only; an index outside 0..Count-1 makes ArrayList throw
			/// ArgumentOutOfRangeException.
			/// </summary>
			public ICommandBarItem this[int index]
			{
				get {return (ICommandBarItem)(this.items[index]);}
			}
			public object SyncRoot
			{
				get {throw new NotSupportedException();}
			}

			private Menu menu;
			private ArrayList items = new ArrayList();
		}

		/// <summary>
		/// Top-level list of bars for one form. Bars enter it through AddContextMenu and
		/// AddMenuBar, which store them in the ArrayList behind Count, enumeration and the integer
		/// indexer.
		/// </summary>
		private class FormCommandBarCollection : ICommandBarCollection, ICollection
		{
			public FormCommandBarCollection(Form form)
			{
				this.form = form;
			}

			public int Add(ICommandBar value)
			{
				throw new NotSupportedException();
			}
			public ICommandBar AddContextMenu(string identifier)
			{
				ContextMenuCommandBar commandBar = new ContextMenuCommandBar();
				commandBar.Identifier = identifier;
                this.commandBars.Add(commandBar);
				return commandBar;
			}

			/// <summary>
			/// Allows only one menu bar per form: if the form already has a Menu, whether set here
			/// or elsewhere, this throws InvalidOperationException before anything is recorded.
			/// </summary>
			public ICommandBar AddMenuBar(string identifier)
			{
				if (this.form.Menu != null)
				{
					throw new InvalidOperationException();
				}

				ICommandBar commandBar = new MainMenuCommandBar();
				commandBar.Identifier = identifier;
                this.commandBars.Add(commandBar);
				// The cast succeeds because the bar was created as MainMenuCommandBar; assigning
				// it makes the form show the bar's items.
				this.form.Menu = (MainMenu)(commandBar);
				return commandBar;
			}

			public ICommandBar AddToolBar(string identifier)
			{
                return null;
			}
			public void Clear()
			{

			}
			public bool Contains(ICommandBar value)
			{
				throw new NotSupportedException();
			}
			public void CopyTo(Array array, int index)
			{
                this.commandBars.CopyTo(array, index);
			}
			public IEnumerator GetEnumerator()
			{
				return this.commandBars.GetEnumerator();
			}
			public int IndexOf(ICommandBar value)
			{
				throw new NotSupportedException();
			}
			/// <summary>
			/// Searches each level in two passes: first it matches the identifier against every bar
			/// directly in the collection, then it recurses into each bar's Items. A direct match
			/// therefore wins over a deeper one, and among nested matches the earliest bar wins.
			/// Elements that are not ICommandBar are skipped in both passes, and null comes back
			/// when nothing matches. Example: for an item under the main menu bar, pass one finds
			/// no top-level match and pass two searches the menu bar's items.
			/// </summary>
			private ICommandBar FindRecursive(ICollection collection, string identifier)
			{
 				foreach (object commandBarObject in collection)
				{
					ICommandBar commandBar = commandBarObject as ICommandBar;
					if ((commandBar != null) && (commandBar.Identifier == identifier))
					{
						return commandBar;
					}
				}

				foreach (object commandBarObject in collection)
				{
					ICommandBar commandBar = commandBarObject as ICommandBar;
					if (commandBar != null)
					{
						ICommandBar result = this.FindRecursive(commandBar.Items, identifier);
						if (result != null)
						{
							return result;
						}
					}
				}

				return null;
			}
			public void Remove(ICommandBar value)
			{
				return;
			}
			public void RemoveAt(int index)
			{
				return;
			}
			public int Count
			{
                get { return this.commandBars.Count; }
			}
			public bool IsSynchronized
			{
				get {return false;}
			}
			/// <summary>
			/// Starts the search at this collection, so its own enumerator supplies the top-level
			/// bars.
			/// </summary>
			public ICommandBar this[string identifier]
			{
				get {return this.FindRecursive(this, identifier);}
			}
			public ICommandBar this[int index]
			{
				get {return (ICommandBar)(this.commandBars[index]);}
			}
			public object SyncRoot
			{
				get {throw new NotSupportedException();}
			}

			private Form form;
            private ArrayList commandBars = new ArrayList(0);
        }
	}
}
