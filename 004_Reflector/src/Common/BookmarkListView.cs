/*
 * Shows the bookmark subscription source as a details list with one row per subscription
 * identifier. PopulateItems rebuilds the rows when the source calls either registered handler or
 * when the control gains a parent, and the rows are cleared when it loses its parent. Activating a
 * single row, by ItemActivate or Space, resolves its identifier against the assembly cache, makes
 * the result the browser's active item and hides the bookmark window. The context menu copies
 * selected rows to the clipboard or removes them from the source, and Delete and Backspace also
 * remove them.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

using Reflector.CodeModel;

namespace Reflector.Common
{
	internal class BookmarkListView : ListView
	{
		private IAssemblyCache			assemblyCache;
		private IAssemblyManager		assemblyManager;
		private IAssemblyBrowser		assemblyBrowser;
		private ISubscriptionSource		bookmarks;
		private IWindowManager			windowManager;

		public BookmarkListView(ISubscriptionSource bookmarks, IAssemblyCache assemblyCache, IAssemblyManager assemblyManager, IAssemblyBrowser assemblyBrowser, IWindowManager windowManager, ICommandBarManager commandBarManager)
		{
			// A single wide column holds each row's text, and multi-select with full-row selection
			// lets several bookmarks be copied or removed at once.
			ColumnHeader[] columns = new ColumnHeader[1] {
			  new ColumnHeader()
			};
			columns[0].Text = "Name";
			columns[0].Width = 800;
			this.Columns.AddRange(columns);
			this.Dock = DockStyle.Fill;
			this.View = System.Windows.Forms.View.Details;
			this.MultiSelect = true;
			this.FullRowSelect = true;
			this.HideSelection = false;
			this.SmallImageList = BrowserImages.CreateImageList();

			this.assemblyCache = assemblyCache;
			this.assemblyManager = assemblyManager;
			this.assemblyBrowser = assemblyBrowser;
			this.bookmarks = bookmarks;
			this.windowManager = windowManager;

			ICommandBar contextMenu = commandBarManager.CommandBars.AddContextMenu("Bookmark.Default");
			contextMenu.Items.AddButton("&Copy", CommandBarImages.GetIcon4(), new EventHandler(this.CopyClick), Keys.C | Keys.Control);
			contextMenu.Items.AddSeparator();
			contextMenu.Items.AddButton("&Remove Bookmark", new EventHandler(this.RemoveClick));
			this.ContextMenu = (ContextMenu) contextMenu;

			// Dispose passes these same two handlers to RemoveSubscribeHandler and
			// RemoveUnsubscribeHandler, so a handler added here needs a matching removal there.
			this.bookmarks.Subscribe(new EventHandler(this.HandleSubscribed));
			this.bookmarks.Unsubscribe(new EventHandler(this.HandleUnsubscribed));
		}

		protected override void												Dispose(bool disposing)
		{
			base.Dispose(disposing);
			// Fresh EventHandler instances match the registered ones because delegate equality
			// compares target and method.
			if (disposing && this.bookmarks != null)
			{
				this.bookmarks.RemoveSubscribeHandler(new EventHandler(this.HandleSubscribed));
				this.bookmarks.RemoveUnsubscribeHandler(new EventHandler(this.HandleUnsubscribed));
			}
		}

		private void														CopyClick(object sender, EventArgs e)
		{
			// Each selected row's string form goes on its own line, and true asks the clipboard to
			// keep the text after the application exits. A clipboard failure is shown in a message
			// box and does not propagate.
			using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture))
			{
				foreach (ListViewItem item in this.SelectedItems)
				{
					writer.WriteLine(item.ToString());
				}

				try
				{
					Clipboard.SetDataObject(writer.ToString(), true);
				}
				catch (SystemException exception)
				{
					MessageBox.Show(null, exception.Message, StringTable.GetString("ApplicationName"), MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
			}
		}

		private void														RemoveClick(object sender, EventArgs e)
		{
			// Every selected row is cast to IdentifierListViewItem, and its Tag string is the key
			// removed from the subscription collection.
			foreach (IdentifierListViewItem item in this.SelectedItems)
			{
				this.bookmarks.GetSubscriptions().Remove((string) item.Tag);
			}
		}

		private void														HandleSubscribed(object sender, EventArgs e)
		{
			// A detached view is not rebuilt; OnParentChanged repopulates it when it is attached
			// again.
			if (this.Parent != null)
			{
				this.PopulateItems();
			}
		}

		private void														HandleUnsubscribed(object sender, EventArgs e)
		{
			if (this.Parent != null)
			{
				this.PopulateItems();
			}
		}

		private void														ActivateSelectedItem()
		{
			// Activation needs exactly one selected row, and an identifier that resolves to null
			// leaves the browser and the window unchanged.
			if (this.SelectedItems.Count == 1)
			{
				object value = ((IdentifierListViewItem) this.SelectedItems[0]).Resolve(this.assemblyCache);
				if (value != null)
				{
					this.assemblyBrowser.ActiveItem = value;
					this.windowManager.Windows["BookmarkWindow"].Visible = false;
				}
			}
		}

		private void														PopulateItems()
		{
			try
			{
				// The finally block ends the update even if reading the subscriptions throws, so
				// redrawing resumes.
				this.BeginUpdate();
				this.SelectedItems.Clear();
				this.Items.Clear();

				for (int i = 0; i < this.bookmarks.GetSubscriptions().Count; i++)
				{
					IdentifierListViewItem item = new IdentifierListViewItem();
					this.Items.Add(item);
					item.Identifier = this.bookmarks.GetSubscriptions()[i];
				}

				// Reading Handle creates the native control before the first row is selected and
				// focused.
				IntPtr handle = this.Handle;

				if (this.Items.Count > 0)
				{
					this.Items[0].Selected = true;
					this.Items[0].Focused = true;
				}
			}
			finally
			{
				this.EndUpdate();
			}
		}

		protected override void												OnItemActivate(EventArgs e)
		{
			base.OnItemActivate(e);
			this.ActivateSelectedItem();
		}

		protected override void												OnKeyDown(KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Delete || e.KeyCode == Keys.Back)
			{
				this.RemoveClick(this, EventArgs.Empty);
				e.Handled = true;
			}
			base.OnKeyDown(e);
		}

		protected override void												OnParentChanged(EventArgs e)
		{
			base.OnParentChanged(e);
			if (this.Parent != null)
			{
				this.PopulateItems();
				return;
			}

			// On detach, pending messages are pumped, then every row loses focus and selection
			// before the list is emptied.
			System.Windows.Forms.Application.DoEvents();
			for (int i = 0; i < this.Items.Count; i++)
			{
				this.Items[i].Focused = false;
				this.Items[i].Selected = false;
			}
			this.Items.Clear();
		}

		protected override bool												ProcessDialogKey(Keys keyData)
		{
			// Only an unmodified Space is handled here, because keyData includes modifiers, so
			// Shift+Space falls through to the base.
			if (keyData == Keys.Space)
			{
				this.ActivateSelectedItem();
				return true;
			}
			return base.ProcessDialogKey(keyData);
		}

		internal IAssemblyManager											AssemblyManager
		{
			get { return this.assemblyManager; }
		}
	}
}
