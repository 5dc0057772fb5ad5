/*
 * Dialog that lists the assemblies reported by an assembly cache and filters them by typed words.
 * Loading the form starts a background loop that enumerates the cache one entry per pass. Each
 * pass re-filters the entries not yet checked and marshals cleared or newly matched rows to the UI
 * thread in batches. The loop and the UI share the refresh, filter-changed and stop flags and the
 * filter text: the UI only sets them, and the loop reacts on its next pass. Closing the form sets
 * the stop flag. A caller that gets an OK result reads the chosen file paths through
 * GetSelectedLocations.
 */
namespace Reflector.Documentation {
	using System;
	using System.Text;
	using System.Collections;
	using System.Drawing;
	using System.Threading;
	using System.Windows.Forms;
	using System.Globalization;
	using Reflector;
	using Reflector.Common;
	using Reflector.CodeModel;
	
	internal class FrmGlobalAssemblyCache : FormBase {
		private delegate void ClearItemsHandler();
		private delegate void AddItemsHandler(ArrayList item);

		/// <summary>
		/// List row for one cache entry. The row text is the name, and the sub-items are, in order,
		/// version, culture, public key token and file location.
		/// </summary>
		private sealed class AssemblyListItem : ListViewItem {
			public AssemblyListItem(IAssemblyLocation location) {
				this.ImageIndex = 151;
				this.Text = location.Name;
				string version = location.Version.ToString();
				// An empty culture string is shown as "neutral".
				string culture = (location.Culture.Length == 0) ? ("neutral") : (location.Culture);
				string publicKeyToken = this.FormatToken(location.PublicKeyToken);
				this.SubItems.Add(version);
				this.SubItems.Add(culture);
				this.SubItems.Add(publicKeyToken);
				this.SubItems.Add(location.Location);
			}
			
			private string FormatToken(byte[] value) {
				// Each byte becomes two lowercase hex digits, so the bytes 0x0A and 0xFF give
				// "0aff". An empty array gives an empty string.
				string result = string.Empty;
				for (int i = 0; i < value.Length; i++) {
					result += value[i].ToString("x2", CultureInfo.InvariantCulture.NumberFormat);
				}
				return result;
			}
			
			public string Location {
				get {
					// Sub-item 4 is the location added last in the constructor.
					return this.SubItems[4].Text;
				}
			}
		}

		/// <summary>
		/// Sorts rows by the text of one sub-item column, using String.CompareTo on the two
		/// strings.
		/// </summary>
		private class ColumnSorter : IComparer {
			private int column;
			
			public ColumnSorter(int column) {
				this.column = column;
			}
			
			public int Compare(object x, object y) {
				string left = (x as ListViewItem).SubItems[this.column].Text;
				string right = (y as ListViewItem).SubItems[this.column].Text;
				return left.CompareTo(right);
			}
		}

		private TextBox filterTextBox = new TextBox();
		private ListView listView = new ListView();
		private IAssemblyCache assemblyCache;
		/// <summary>
		/// Enumerator over the cache entries. It is null once enumeration has finished, until a
		/// refresh creates a new one.
		/// </summary>
		private IEnumerator enumerator;
		private string filterText = string.Empty;
		private IAsyncResult searchResult;
		private IAsyncResult clearResult;
		private IAsyncResult addResult;
		private bool refreshRequested;
		private bool filterChanged;
		private bool stopRequested;
		
		public FrmGlobalAssemblyCache(IAssemblyCache assemblyCache) {
			this.assemblyCache = assemblyCache;
			this.Text = "Global Assembly Cache";
			this.ClientSize = new Size(410, 440);
			this.FormBorderStyle = FormBorderStyle.Sizable;
			this.filterTextBox.Location = new Point(12, 12);
			this.filterTextBox.Width = 385;
			this.filterTextBox.TextChanged += new EventHandler(this.OnFilterTextChanged);
			this.filterTextBox.KeyDown += new KeyEventHandler(this.OnFilterKeyDown);
			this.filterTextBox.TabIndex = 1;
			this.filterTextBox.Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right;
			this.Controls.Add(this.filterTextBox);
			this.listView.Columns.AddRange(new ColumnHeader[] {
				new ColumnHeader() { Text = "Name", Width = 270 },
				new ColumnHeader() { Text = "Version", Width = 110 },
				new ColumnHeader() { Text = "Culture", Width = 75 },
				new ColumnHeader() { Text = "PublicKeyToken", Width = 125 },
				new ColumnHeader() { Text = "Location", Width = 500 }
			});
			this.listView.TabIndex = 2;
			this.listView.View = View.Details;
			this.listView.Location = new Point(12, 35);
			this.listView.Size = new Size(385, 360);
			this.listView.FullRowSelect = true;
			this.listView.Sorting = SortOrder.Ascending;
			this.listView.MultiSelect = true;
			this.listView.HideSelection = false;
			this.listView.SmallImageList = BrowserImages.CreateImageList();
			this.listView.ItemActivate += new EventHandler(this.OnItemActivate);
			this.listView.SelectedIndexChanged += new EventHandler(this.OnSelectedIndexChanged);
			this.listView.ColumnClick += new ColumnClickEventHandler(this.OnColumnClick);
			this.listView.KeyDown += new KeyEventHandler(this.OnListKeyDown);
			this.listView.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top | AnchorStyles.Bottom;
			this.Controls.Add(this.listView);
			Button refreshButton = new Button();
			refreshButton.FlatStyle = FlatStyle.System;
			refreshButton.Location = new Point(12, 405);
			refreshButton.Text = "&Refresh";
			refreshButton.TabIndex = 4;
			refreshButton.Click += new EventHandler(this.OnRefreshClick);
			refreshButton.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
			this.Controls.Add(refreshButton);
			Button openButton = new Button();
			openButton.FlatStyle = FlatStyle.System;
			openButton.Location = new Point(242, 405);
			openButton.Text = "Open";
			openButton.TabIndex = 5;
			openButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			openButton.Enabled = false;
			openButton.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
			this.Controls.Add(openButton);
			this.AcceptButton = openButton;
			Button cancelButton = new Button();
			cancelButton.FlatStyle = FlatStyle.System;
			cancelButton.Location = new Point(322, 405);
			cancelButton.Text = StringTable.GetString("Cancel");
			cancelButton.TabIndex = 6;
			cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			cancelButton.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
			this.Controls.Add(cancelButton);
			this.CancelButton = cancelButton;
		}
		
		/// <summary>
		/// An item passes only if every space-separated word of the lowercased filter occurs in at
		/// least one column other than the last (Location). With filter "system 2.0", a row needs
		/// "system" in some column and "2.0" in some column. An empty filter splits into one empty
		/// word, which IndexOf always finds, so every item passes.
		/// </summary>
		private bool Compare(AssemblyListItem item) {
			int wordIndex;
			int matches;
			int columnIndex;
			char[] separators = new char[1];
			separators[0] = ' ';
			// Consecutive spaces produce empty words, and an empty word matches any row.
			string[] words = this.filterText.ToLower(CultureInfo.InvariantCulture).Split(separators);
			for (wordIndex = 0; wordIndex < words.Length; wordIndex++) {
				matches = 0;
				for (columnIndex = 0; columnIndex < (item.SubItems.Count - 1); columnIndex++) {
					if (item.SubItems[columnIndex].Text.ToLower(CultureInfo.InvariantCulture).IndexOf(words[wordIndex]) != -1) {
						matches++;
					}
				}
				if (matches == 0) {
					return false;
				}
			}
			return true;
		}
		
		private void StartSearch() {
			// Both flags are set so the first pass enumerates the cache and clears the list.
			this.refreshRequested = true;
			this.filterChanged = true;
			this.stopRequested = false;
			// The delegate's BeginInvoke runs Search on a thread-pool thread, so the form stays
			// responsive while the cache is enumerated.
			this.searchResult = new MethodInvoker(this.Search).BeginInvoke(null, null);
		}
		
		private void StopSearch() {
			this.stopRequested = true;
		}
		
		/// <summary>
		/// Runs until stopRequested is set. allItems holds every entry read so far. index marks how
		/// many of those have been tested against the filter, and pendingItems holds matches not
		/// yet sent to the list view.
		/// </summary>
		private void Search() {
			ArrayList allItems = new ArrayList(0);
			ArrayList pendingItems = new ArrayList(0);
			int index = 0;
			while (!this.stopRequested) {
				// A refresh restarts enumeration from scratch. It also sets filterChanged so that
				// the visible list and the filter position are reset too.
				if (this.refreshRequested) {
					this.refreshRequested = false;
					this.filterChanged = true;
					this.enumerator = this.assemblyCache.Assemblies.GetEnumerator();
					this.enumerator.Reset();
					allItems.Clear();
				}
				// A filter change re-tests all entries already read. It resets index to 0, asks
				// the UI thread to clear the list and drops any matches not yet sent.
				if (this.filterChanged) {
					this.filterChanged = false;
					index = 0;
					this.clearResult = this.BeginInvoke(new ClearItemsHandler(this.ClearItems), null);
					pendingItems.Clear();
				}
				if (this.enumerator != null) {
					if (this.stopRequested) {
						return;
					}
					// At most one new cache entry is read per pass, so the flags are checked
					// between every entry.
					if (this.enumerator.MoveNext()) {
						IAssemblyLocation location = (IAssemblyLocation)this.enumerator.Current;
						allItems.Add(new AssemblyListItem(location));
					} else {
						this.enumerator = null;
					}
				}
				// Matches are sent when enumeration has finished or when index is a multiple of
				// 100, so while reading the UI receives one batch per 100 entries.
				if ((this.enumerator == null) || ((index % 100) == 0)) {
					if (pendingItems.Count != 0) {
						this.addResult = this.BeginInvoke(new AddItemsHandler(this.AddItems), new Object[] {pendingItems});
						// A new list is created because the UI thread still holds the old one
						// until AddItems runs.
						pendingItems = new ArrayList(0);
					}
				}
				if ((this.enumerator == null) && (pendingItems.Count == 0)) {
					// When there is nothing to read or send, the loop idles in 50 ms steps while
					// it waits for a refresh, a filter change or a stop.
					Thread.Sleep(50);
				}
				// Waiting for both UI calls to finish keeps a clear from overtaking or following
				// an add for the same filter.
				while ((this.clearResult != null) && !this.clearResult.IsCompleted) {
					Thread.Sleep(1);
				}
				while ((this.addResult != null) && !this.addResult.IsCompleted) {
					Thread.Sleep(1);
				}
				this.clearResult = null;
				this.addResult = null;
				// Tests every entry not yet tested, including the one just read, and queues the
				// matches for the next send.
				for (; index < allItems.Count; index++) {
					if (this.stopRequested) {
						return;
					}
					AssemblyListItem item = (AssemblyListItem)allItems[index];
					if (this.Compare(item)) {
						pendingItems.Add(item);
					}
				}
			}
		}
		
		/// <summary>
		/// Returns the Location text of each selected row, in selection order. It returns an empty
		/// array when nothing is selected.
		/// </summary>
		public IEnumerable GetSelectedLocations() {
			int count = this.listView.SelectedItems.Count;
			string[] locations = new string[count];
			for (int i = 0; i < count; i++) {
				AssemblyListItem item = (AssemblyListItem)this.listView.SelectedItems[i];
				locations[i] = item.Location;
			}
			return locations;
		}
		
		/// <summary>
		/// Runs on the UI thread through BeginInvoke. The rows are copied into a typed array
		/// because AddRange takes an array.
		/// </summary>
		private void AddItems(ArrayList items) {
			AssemblyListItem[] array = new AssemblyListItem[items.Count];
			items.CopyTo(array);
			this.listView.Items.AddRange(array);
		}
		
		private void ClearItems() {
			this.listView.Items.Clear();
		}
		
		private void OnRefreshClick(object sender, System.EventArgs e) {
			// The background loop reads this flag on its next pass and re-enumerates the cache.
			this.refreshRequested = true;
		}
		
		private void OnFilterTextChanged(object sender, System.EventArgs e) {
			this.filterText = this.filterTextBox.Text;
			// The text is copied into a field so the background loop can read it without touching
			// the text box.
			this.filterChanged = true;
		}
		
		private void OnFilterKeyDown(object sender, KeyEventArgs e) {
			// The Down key moves focus from the filter box to the first row and selects only that
			// row.
			if ((e.KeyCode == Keys.Down) && (this.listView.Items.Count != 0)) {
				this.listView.SelectedItems.Clear();
				this.listView.Focus();
				this.listView.Items[0].Selected = true;
				this.listView.Items[0].Focused = true;
				e.Handled = true;
			}
		}
		
		private void OnListKeyDown(object sender, KeyEventArgs e) {
			// The Up key on the first row returns focus to the filter box.
			if ((e.KeyCode == Keys.Up) && (this.listView.SelectedItems.Count != 0) && (this.listView.SelectedItems[0] == this.listView.Items[0])) {
				this.filterTextBox.Focus();
				e.Handled = true;
			}
		}
		
		private void OnSelectedIndexChanged(object sender, System.EventArgs e) {
			Button acceptButton = (Button)this.AcceptButton;
			// The Open button, which is the accept button, is enabled only while at least one row
			// is selected.
			acceptButton.Enabled = (this.listView.SelectedItems.Count != 0);
		}
		
		private void OnItemActivate(object sender, System.EventArgs e) {
			// Activating a row clicks Open, which closes the dialog with an OK result.
			this.AcceptButton.PerformClick();
		}
		
		private void OnColumnClick(object sender, ColumnClickEventArgs e) {
			// Each column click replaces the sorter, so the list sorts ascending by that column's
			// text.
			this.listView.ListViewItemSorter = new ColumnSorter(e.Column);
			this.listView.Sorting = SortOrder.Ascending;
		}
		
		protected override void OnClosing(System.ComponentModel.CancelEventArgs e) {
			// Sets the stop flag so the background loop ends at its next check.
			this.StopSearch();
			base.OnClosing(e);
		}
		
		protected override void OnLoad(System.EventArgs e) {
			this.StartSearch();
			base.OnLoad(e);
		}
	}
}
