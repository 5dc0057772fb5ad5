/*
 * Searches the types and members of every loaded assembly for names or constant values that match
 * typed terms, and lists the hits in a sortable result list. Each edit in the search bar raises a
 * property change that restarts one background worker. The worker walks a TypeMemberEnumerator,
 * drops items hidden by the visibility configuration, tests the rest with a NameFilter or
 * ConstantFilter and buffers the matches. Batches go to the UI thread about every 250 ms through
 * BeginInvoke, and each batch waits for the previous one to finish. Interlocked counters for
 * restart and cancel requests, plus a running flag, coordinate the UI thread with the worker.
 */
namespace Reflector.Documentation {
    using System;
    using System.IO;
    using System.Text;
    using System.Windows.Forms;
    using System.Collections;
    using System.Globalization;
    using System.ComponentModel;
    using System.Threading;
    using System.Reflection;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.Resources;
    using System.Runtime.CompilerServices;
    using Reflector.CodeModel;
    using Reflector;
    
    /// <summary>
    /// Owns the search bar, a one-pixel separator and the result list; the list is added first with
    /// Fill docking, so it takes whatever space the two top-docked controls leave.
    /// </summary>
    internal class SearchPanel : Control {
        
        /// <summary>
        /// These delegate signatures let the worker run PrepareResults, AddResults and
        /// RethrowException on the UI thread through Invoke and BeginInvoke.
        /// </summary>
        private delegate void PrepareResultsCallback();
        
        private delegate void AddResultsCallback(ListViewItem[] value, int percentComplete, bool done);
        
        private delegate void ErrorCallback(Exception exception);
        
        /// <summary>
        /// Copied from the search bar on every change together with searchKind and exactMatch; the
        /// worker reads all three only when it rebuilds the matcher during a restart.
        /// </summary>
        private String filterText = String.Empty;
        
        private IWindowManager windowManager;
        
        private IAssemblyManager assemblyManager;
        
        private IVisibilityConfiguration visibility;

        /// <summary>
        /// The current walk over all assembly items. It is replaced on each restart and set to null
        /// when the worker ends; FlushResults also reads it as the source of the progress value.
        /// </summary>
        private Reflector.Common.TypeMemberEnumerator enumerator;

        private ProgressBar progressBar;

        private SearchBar searchBar;

        private ResultsList resultsList;

        private SearchKind searchKind;
        
        private Boolean exactMatch;
        
        /// <summary>
        /// Rebuilt by the worker on each restart from the kind, text and exact-match flag; Compare
        /// calls it for every visible item.
        /// </summary>
        private IItemMatcher matcher;
        
        private IAsyncResult searchResult;
        
        /// <summary>
        /// The pending AddResults call on the UI thread. The worker polls IsCompleted before
        /// posting another batch or clearing the list, so two batches are never in flight at once.
        /// </summary>
        private IAsyncResult updateResult;
        
        /// <summary>
        /// Counts restart requests the worker has not yet handled; StartSearch adds one and each
        /// reset pass in SearchWorker removes one.
        /// </summary>
        private Int32 restartCount;
        
        /// <summary>
        /// Nonzero asks the worker to leave its loop; StartSearch drains it back to zero before
        /// recording a new request.
        /// </summary>
        private Int32 cancelCount;
        
        /// <summary>
        /// Holds 1 while a worker runs and 0 otherwise; it changes only through CompareExchange and
        /// Exchange, so at most one worker is started at a time.
        /// </summary>
        private Int32 workerRunning;
        
        /// <summary>
        /// Wires the bar's property changes to restarts and its Down key to moving into the list,
        /// and gives the list a context menu whose Copy entry, bound to Ctrl+C, copies the selected
        /// results.
        /// </summary>
        public SearchPanel(IAssemblyManager assemblyManager, IAssemblyBrowser assemblyBrowser, IWindowManager windowManager, ICommandBarManager commandBarManager, IVisibilityConfiguration visibility) {
            this.assemblyManager = assemblyManager;
            this.windowManager = windowManager;
            this.visibility = visibility;
            this.TabStop = false;
            this.Dock = DockStyle.Fill;
            this.resultsList = new ResultsList();
            this.resultsList.TabIndex = 2;
            this.resultsList.Dock = DockStyle.Fill;
            this.resultsList.KeyDown += new KeyEventHandler(this.OnResultsListKeyDown);
            this.Controls.Add(this.resultsList);
            Label separator = new Label();
            separator.Dock = DockStyle.Top;
            separator.Height = 1;
            this.Controls.Add(separator);
            this.searchBar = new SearchBar();
            this.searchBar.TabIndex = 1;
            this.searchBar.Dock = DockStyle.Top;
            this.searchBar.add_PropertyChanged(new PropertyChangedEventHandler(this.OnSearchBarPropertyChanged));
            this.searchBar.add_DownPressed(new EventHandler(this.OnSearchBarDownPressed));
            this.Controls.Add(this.searchBar);
            ICommandBar contextMenu = commandBarManager.CommandBars.AddContextMenu("SearchWindowContextMenu");
            contextMenu.Items.AddButton("&Copy", Reflector.Common.CommandBarImages.GetIcon4(), new EventHandler(this.OnCopyClick), Keys.C | Keys.Control);
            // The command bar returned by AddContextMenu is cast straight to a WinForms
            // ContextMenu, so the manager must hand back an object of that type.
            this.resultsList.ContextMenu = ((ContextMenu)(contextMenu));
            this.resultsList.SetAssemblyBrowser(assemblyBrowser);
            this.resultsList.SetWindowManager(windowManager);
        }
        
        /// <summary>
        /// Focuses the bar and selects its text, so typing replaces the previous query.
        /// </summary>
        public void Activate() {
            this.searchBar.Focus();
            this.searchBar.SelectAllText();
        }
        
        /// <summary>
        /// Only raises the flag; the worker notices it at its next check of the loop condition and
        /// leaves.
        /// </summary>
        private void Cancel() {
            Interlocked.Increment(ref this.cancelCount);
        }
        
        /// <summary>
        /// Accepts an item only if it is one of the five declaration kinds, is visible under the
        /// current visibility configuration and satisfies the matcher; any other object, or a
        /// hidden one, gives false. Runs on the worker thread.
        /// </summary>
        private Boolean Compare(Object value) {
            ITypeDeclaration typeDeclaration = (value as ITypeDeclaration);
            if (((typeDeclaration != null) 
                        && Reflector.Common.NameFormatter.IsVisible(typeDeclaration, this.visibility))) {
                return this.matcher.Matches(value);
            }
            IFieldDeclaration fieldDeclaration = (value as IFieldDeclaration);
            if (((fieldDeclaration != null) 
                        && Reflector.Common.NameFormatter.IsVisible(fieldDeclaration, this.visibility))) {
                return this.matcher.Matches(value);
            }
            IMethodDeclaration methodDeclaration = (value as IMethodDeclaration);
            if (((methodDeclaration != null) 
                        && Reflector.Common.NameFormatter.IsVisible(methodDeclaration, this.visibility))) {
                return this.matcher.Matches(value);
            }
            IPropertyDeclaration propertyDeclaration = (value as IPropertyDeclaration);
            if (((propertyDeclaration != null) 
                        && Reflector.Common.NameFormatter.IsVisible(propertyDeclaration, this.visibility))) {
                return this.matcher.Matches(value);
            }
            IEventDeclaration eventDeclaration = (value as IEventDeclaration);
            return ((eventDeclaration != null) 
                        && (Reflector.Common.NameFormatter.IsVisible(eventDeclaration, this.visibility) 
                        && this.matcher.Matches(value)));
        }

        /// <summary>
        /// Runs on the UI thread. The restart counter is raised before pending cancels are cleared,
        /// so a worker that is still running resets its walk instead of stopping. If none is
        /// running, CompareExchange moves the flag from 0 to 1 and exactly one new worker starts
        /// asynchronously through the delegate's BeginInvoke.
        /// </summary>
        private void StartSearch() {
            // Pumping pending messages first lets queued UI callbacks, including AddResults
            // batches, run now.
            Application.DoEvents();
            Interlocked.Increment(ref this.restartCount);
            // Brings cancelCount back to zero, so the worker's loop condition holds again.
            while ((this.cancelCount > 0)) {
                Interlocked.Decrement(ref this.cancelCount);
            }
            if ((Interlocked.CompareExchange(ref this.workerRunning, 1, 0) == 0)) {
                this.searchBar.Focus();
                // The worker runs on a thread-pool thread through the delegate's asynchronous
                // invoke; searchResult keeps the handle of that call.
                this.searchResult = new MethodInvoker(this.SearchWorker).BeginInvoke(null, null);
            }
        }
        
        /// <summary>
        /// Writes one line per selected result using each item's ToString, which the item classes
        /// override to give full names. If setting the clipboard throws a SystemException, for
        /// example while another process holds the clipboard, the message is shown in a box
        /// instead.
        /// </summary>
        private void OnCopyClick(Object sender, EventArgs e) {
            using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture)) {
                foreach (ListViewItem item in this.resultsList.SelectedItems) {
                    writer.WriteLine(item.ToString());
                }
                try {
                    // Passing true keeps the text on the clipboard after the application exits.
                    Clipboard.SetDataObject(writer.ToString(), true);
                }
                catch (SystemException exception) {
                    MessageBox.Show(null, exception.Message, Reflector.Common.StringTable.GetString("ApplicationName"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
            }
        }

        /// <summary>
        /// Runs on a pool thread until the walk ends, a cancel is seen or an exception occurs. Each
        /// pass either handles a pending restart or advances the enumerator by one item. A restart
        /// or cancel is therefore noticed after at most one item's matching.
        /// </summary>
        private void SearchWorker() {
            try {
                DateTime lastUpdate = DateTime.Now;
                ArrayList items = new ArrayList(0);
                while ((this.cancelCount == 0)) {
                    if ((this.restartCount != 0)) {
                        // The assembly list is copied before the restart is consumed, so the walk
                        // uses a fixed snapshot even if assemblies are added or removed later.
                        IAssembly[] assemblies = new IAssembly[this.assemblyManager.Assemblies.Count];
                        this.assemblyManager.Assemblies.CopyTo(assemblies, 0);
                        // Each reset consumes one request. If several queued up, for example one
                        // per keystroke, the loop resets again on the next pass, and every reset
                        // reads the settings current at that moment.
                        Interlocked.Decrement(ref this.restartCount);
                        // Waits until the previous search's last batch has been applied, so it
                        // cannot land after the list is cleared for the new search.
                        while (((this.updateResult != null) 
                                    && (this.updateResult.IsCompleted == false))) {
                            Thread.Sleep(1);
                        }
                        // Invoke blocks until the UI thread has cleared the list and set the
                        // columns for the new kind, so no new batch can be posted before that.
                        this.Invoke(new PrepareResultsCallback(this.PrepareResults));
                        items.Clear();
                        // Types passes true and false to the enumerator, Members false and true,
                        // and Constants true for both. Constants uses ConstantFilter, while the
                        // other two kinds match names.
                        switch (this.searchKind) {
                            case SearchKind.Types:
                                this.matcher = new NameFilter(this.filterText, this.exactMatch);
                                this.enumerator = new Reflector.Common.TypeMemberEnumerator(assemblies, true, false);
                                break;
                            case SearchKind.Members:
                                this.matcher = new NameFilter(this.filterText, this.exactMatch);
                                this.enumerator = new Reflector.Common.TypeMemberEnumerator(assemblies, false, true);
                                break;
                            case SearchKind.Constants:
                                this.matcher = new ConstantFilter(this.filterText, this.exactMatch);
                                this.enumerator = new Reflector.Common.TypeMemberEnumerator(assemblies, true, true);
                                break;
                        }
                        this.enumerator.Reset();
                        // The continue rechecks both counters before the first item of the new
                        // walk is read.
                        continue;
                    }
                    ListViewItem item;
                    // When the walk is exhausted, the remaining matches are posted with done set,
                    // which hides the progress bar, and the worker ends.
                    if (this.enumerator.MoveNext()) {
                        if (this.Compare(this.enumerator.Current)) {
                            item = this.CreateItem(this.enumerator.Current);
                            items.Add(item);
                        }
                    }
                    else {
                        this.FlushResults(items, true);
                        break;
                    }
                    // A batch goes out about every 250 ms even if it holds no new matches, so the
                    // progress value keeps advancing. For example, a pass 260 ms after the last
                    // flush sends the buffer and restarts the timer.
                    DateTime now = DateTime.Now;
                    if (((now - lastUpdate) 
                                > TimeSpan.FromMilliseconds(250))) {
                        this.FlushResults(items, false);
                        lastUpdate = now;
                    }
                }
            }
            catch (Exception exception) {
                // The exception is posted to the UI thread and thrown there by RethrowException;
                // EndInvoke makes the worker wait for that call before its finally block runs.
                this.EndInvoke(this.BeginInvoke(new ErrorCallback(this.RethrowException), new Object[] {
                            exception}));
            }
            finally {
                // Runs on every exit path (finished, cancelled or failed), so the running flag is
                // always reset and a later StartSearch can start a new worker.
                this.enumerator = null;
                Interlocked.Exchange(ref this.workerRunning, 0);
            }
            // A restart requested while this worker was finishing is picked up here, because the
            // caller saw a running worker and started none.
            if ((((this.restartCount != 0) 
                        && (this.cancelCount == 0)) 
                        && (Interlocked.CompareExchange(ref this.workerRunning, 1, 0) == 0))) {
                this.searchResult = new MethodInvoker(this.SearchWorker).BeginInvoke(null, null);
            }
        }
        
        /// <summary>
        /// Replaces any existing bar with a new one at 0 of 100 in the window manager's status bar;
        /// calling HideProgress first keeps at most one bar from this panel in place.
        /// </summary>
        private void ShowProgress() {
            this.HideProgress();
            this.progressBar = new ProgressBar();
            this.progressBar.Minimum = 0;
            this.progressBar.Maximum = 100;
            this.progressBar.Value = 0;
            if ((this.windowManager.StatusBar.Controls.Contains(this.progressBar) == false)) {
                this.windowManager.StatusBar.Controls.Add(this.progressBar);
            }
        }
        
        /// <summary>
        /// Does nothing when there is no bar or it is no longer in the status bar. Otherwise it
        /// removes, disposes and forgets the bar, so AddResults later finds null.
        /// </summary>
        private void HideProgress() {
            if (((this.progressBar != null) 
                        && this.windowManager.StatusBar.Controls.Contains(this.progressBar))) {
                this.windowManager.StatusBar.Controls.Remove(this.progressBar);
                this.progressBar.Dispose();
                this.progressBar = null;
            }
        }
        
        /// <summary>
        /// Runs on the worker. It waits for the previous AddResults call to finish, moves the
        /// buffered items into an array and empties the buffer so the next batch starts fresh. The
        /// progress figure comes from the enumerator as an IItemCounter and becomes the value of a
        /// bar whose range is 0 to 100; it is 0 when no enumerator is set.
        /// </summary>
        private void FlushResults(ArrayList items, Boolean done) {
            while (((this.updateResult != null) 
                        && (this.updateResult.IsCompleted == false))) {
                Thread.Sleep(1);
            }
            ListViewItem[] array = new ListViewItem[items.Count];
            items.CopyTo(array, 0);
            items.Clear();
            Int32 percentComplete = 0;
            Reflector.Common.IItemCounter counter = this.enumerator;
            if ((counter != null)) {
                percentComplete = counter.GetCount();
            }
            // BeginInvoke returns without waiting, so matching continues while the UI thread adds
            // the batch; the next flush or restart waits on updateResult instead.
            this.updateResult = this.BeginInvoke(new AddResultsCallback(this.AddResults), new Object[] {
                        array,
                        percentComplete,
                        done});
        }
        
        /// <summary>
        /// Runs on the UI thread through Invoke at each restart. It shows a fresh progress bar and
        /// rebuilds the three columns. The first two titles depend on the kind and match the cells
        /// each item class fills: the name, then the namespace or declaring type, then the
        /// assembly.
        /// </summary>
        private void PrepareResults() {
            this.ShowProgress();
            ColumnHeader nameColumn = new ColumnHeader();
            nameColumn.Width = 200;
            ColumnHeader ownerColumn = new ColumnHeader();
            ownerColumn.Width = 300;
            ColumnHeader assemblyColumn = new ColumnHeader();
            assemblyColumn.Text = "Assembly";
            assemblyColumn.Width = 600;
            switch (this.searchKind) {
                case SearchKind.Types:
                    nameColumn.Text = "Type";
                    ownerColumn.Text = "Namespace";
                    break;
                case SearchKind.Members:
                    nameColumn.Text = "Member";
                    ownerColumn.Text = "Declaring Type";
                    break;
                case SearchKind.Constants:
                    nameColumn.Text = "Item";
                    ownerColumn.Text = "Owner";
                    break;
            }
            this.resultsList.BeginUpdate();
            // ListView.Clear removes the columns as well as the items, which is why all three
            // columns are added again here.
            this.resultsList.Clear();
            this.resultsList.Columns.Add(nameColumn);
            this.resultsList.Columns.Add(ownerColumn);
            this.resultsList.Columns.Add(assemblyColumn);
            this.resultsList.EndUpdate();
            // Pumps messages so the emptied list repaints before the worker begins posting
            // results.
            Application.DoEvents();
        }
        
        /// <summary>
        /// Runs on the UI thread for each batch. The bar takes the percentage even when the batch
        /// is empty, and a batch marked done hides the bar. If the list was empty before this
        /// batch, its first item becomes selected.
        /// </summary>
        private void AddResults(ListViewItem[] value, Int32 percentComplete, Boolean done) {
            if ((this.progressBar != null)) {
                this.progressBar.Value = percentComplete;
            }
            if (done) {
                this.HideProgress();
            }
            if ((value.Length > 0)) {
                try {
                    Boolean first = (this.resultsList.Items.Count == 0);
                    this.resultsList.BeginUpdate();
                    this.resultsList.Items.AddRange(value);
                    if (first) {
                        this.resultsList.Items[0].Selected = true;
                    }
                }
                finally {
                    this.resultsList.EndUpdate();
                }
                // Once more than 2500 results are shown the search is cancelled. The check follows
                // a whole batch, so the list can go past the limit: 2400 shown plus a 300-item
                // batch leaves 2700 before the worker stops.
                if ((this.resultsList.Items.Count > 2500)) {
                    this.Cancel();
                }
                Application.DoEvents();
            }
        }
        
        /// <summary>
        /// Throws the worker's exception on the UI thread, where the worker has marshalled it
        /// through BeginInvoke.
        /// </summary>
        private void RethrowException(Exception exception) {
            throw exception;
        }
        
        /// <summary>
        /// Maps each of the five declaration kinds to its list item class, which sets the icon, the
        /// color and the three cells. Any other object throws NotSupportedException, but Compare
        /// only accepts the five kinds, so items that passed Compare never reach that throw.
        /// </summary>
        private ListViewItem CreateItem(Object value) {
            ITypeDeclaration typeDeclaration = (value as ITypeDeclaration);
            if ((typeDeclaration != null)) {
                TypeItem typeItem = new TypeItem();
                typeItem.SetTypeDeclaration(typeDeclaration);
                return typeItem;
            }
            IFieldDeclaration fieldDeclaration = (value as IFieldDeclaration);
            if ((fieldDeclaration != null)) {
                FieldItem fieldItem = new FieldItem();
                fieldItem.SetField(fieldDeclaration);
                return fieldItem;
            }
            IMethodDeclaration methodDeclaration = (value as IMethodDeclaration);
            if ((methodDeclaration != null)) {
                MethodItem methodItem = new MethodItem();
                methodItem.SetMethod(methodDeclaration);
                return methodItem;
            }
            IPropertyDeclaration propertyDeclaration = (value as IPropertyDeclaration);
            if ((propertyDeclaration != null)) {
                PropertyItem propertyItem = new PropertyItem();
                propertyItem.SetProperty(propertyDeclaration);
                return propertyItem;
            }
            IEventDeclaration eventDeclaration = (value as IEventDeclaration);
            if ((eventDeclaration != null)) {
                EventItem eventItem = new EventItem();
                eventItem.SetEvent(eventDeclaration);
                return eventItem;
            }
            throw new NotSupportedException();
        }
        
        /// <summary>
        /// Any change of text, kind or exact match copies all three settings and restarts the
        /// search, even if only one of them changed.
        /// </summary>
        private void OnSearchBarPropertyChanged(Object sender, PropertyChangedEventArgs e) {
            this.filterText = this.searchBar.GetFilterText();
            this.searchKind = this.searchBar.GetSearchKind();
            this.exactMatch = this.searchBar.IsExactMatch();
            this.StartSearch();
        }
        
        /// <summary>
        /// Down in the text box moves focus to the list and selects only its first item; with an
        /// empty list nothing happens and focus stays in the bar.
        /// </summary>
        private void OnSearchBarDownPressed(Object sender, EventArgs e) {
            if ((this.resultsList.Items.Count > 0)) {
                this.resultsList.Focus();
                this.resultsList.SelectedItems.Clear();
                this.resultsList.Items[0].Selected = true;
                this.resultsList.Items[0].Focused = true;
            }
        }
        
        /// <summary>
        /// Up on the first item, when it is the only one selected, returns focus to the search bar.
        /// It is marked handled so the list does not also act on it, and with the Down handler this
        /// lets the arrow keys move between bar and list.
        /// </summary>
        private void OnResultsListKeyDown(Object sender, KeyEventArgs e) {
            if ((e.KeyCode == Keys.Up
                        && (this.resultsList.SelectedItems.Count == 1
                        && (Object.ReferenceEquals(this.resultsList.SelectedItems[0], this.resultsList.Items[0]) == true)))) {
                this.searchBar.Focus();
                e.Handled = true;
            }
        }
        
        /// <summary>
        /// Entering the panel always passes focus on to the search bar.
        /// </summary>
        protected override void OnEnter(EventArgs e) {
            base.OnEnter(e);
            this.searchBar.Focus();
        }
        
        /// <summary>
        /// Attaching the panel to a parent re-runs the search with the current settings. Detaching
        /// cancels the worker, removes the progress bar and empties the list. DoEvents lets batches
        /// that are already queued apply before Clear rather than after it.
        /// </summary>
        protected override void OnParentChanged(EventArgs e) {
            base.OnParentChanged(e);
            if ((this.Parent != null)) {
                this.StartSearch();
                return;
            }
            this.Cancel();
            this.HideProgress();
            Application.DoEvents();
            this.resultsList.Items.Clear();
        }
        
        /// <summary>
        /// The search bar's button shortcuts get first chance at any command key inside the panel;
        /// normal processing runs only when no button takes the key.
        /// </summary>
        protected override Boolean ProcessCmdKey(ref Message msg, Keys keyData) {
            return (this.searchBar.ProcessShortcut(keyData) || base.ProcessCmdKey(ref msg, keyData));
        }
        
        /// <summary>
        /// Splits the query into lowercase terms once, at construction; subclasses test strings
        /// with MatchesAll and numbers with MatchesNumeric. A null terms array means the query was
        /// empty: then every string list matches and no number does.
        /// </summary>
        private class SearchFilter {
            
            /// <summary>
            /// Each term is either a plain substring term or a quoted whole-word term, told apart
            /// by surrounding double quotes.
            /// </summary>
            private String[] terms;
            
            /// <summary>
            /// The parsed form of each term, filled on the first numeric test; entries for terms
            /// that do not parse stay null.
            /// </summary>
            private Object[] numbers;
            
            public SearchFilter(String text, Boolean exactMatch) {
                // Null text, or text made only of quotes and spaces, leaves terms null; a pair of
                // quotes around a space, for example, reduces to nothing.
                if (((text == null) 
                            || (text.Replace("\"", "").Replace(" ", "").Length == 0))) {
                    return;
                }
                // Terms are lowercased with the invariant culture, and MatchesTerm lowers
                // candidate values the same way, so matching ignores case.
                text = text.ToLower(CultureInfo.InvariantCulture);
                // Exact match turns the whole query into one quoted term, adding only the quotes
                // that are missing; foo bar, for example, becomes "foo bar".
                if (exactMatch) {
                    if ((text.StartsWith("\"") == false)) {
                        text = ("\"" + text);
                    }
                    if ((text.EndsWith("\"") == false)) {
                        text = (text + "\"");
                    }
                    this.terms = new String[] {
                            text};
                    return;
                }
                // Scans the text once: spaces separate plain words, and a double quote opens a
                // term that runs to the next quote or to the end of the text. Tracing abc "x y" de
                // gives the terms abc, "x y" and de; an unclosed "ab gets its closing quote added
                // and becomes "ab".
                ArrayList list = new ArrayList(0);
                if ((text.Length > 1)) {
                    Int32 start = -1;
                    Boolean quoted = false;
                    for (Int32 i = 0; (i < text.Length); i = (i + 1)) {
                        if ((start == -1)) {
                            if ((text[i] != ' ')) {
                                start = i;
                                if ((text[i] == '"')) {
                                    quoted = (quoted == false);
                                }
                                // A word of one character at the very end is caught here, because
                                // the branches below only run once a word has begun; ab c yields
                                // c. A lone opening quote at the end adds nothing.
                                if (((i == (text.Length - 1)) 
                                            && (quoted == false))) {
                                    list.Add(text.Substring(i, 1));
                                }
                            }
                        }
                        else if (quoted) {
                            // Inside quotes, spaces do not end the term. The term keeps both
                            // quotes, or gets a closing quote appended when the text ends first.
                            if (((text[i] == '"') 
                                        || (i == (text.Length - 1)))) {
                                String term = text.Substring(start, ((i - start) 
                                                + 1));
                                if ((term.EndsWith("\"") == false)) {
                                    term = (term + '"');
                                }
                                list.Add(term);
                                quoted = (quoted == false);
                                start = -1;
                            }
                        }
                        else if ((text[i] == ' ')) {
                            String word = text.Substring(start, (i - start));
                            list.Add(word);
                            start = -1;
                        }
                        else if ((i == (text.Length - 1))) {
                            String word = text.Substring(start, ((i - start) 
                                            + 1));
                            list.Add(word);
                            start = -1;
                        }
                    }
                }
                else {
                    // Text of a single character becomes one term without scanning.
                    list.Add(text);
                }
                this.terms = new String[list.Count];
                list.CopyTo(this.terms, 0);
            }
            
            /// <summary>
            /// True when every term matches at least one of the values, so terms combine with AND
            /// and values with OR; with no terms it is always true. Null values are replaced with
            /// empty strings in the caller's array before matching.
            /// </summary>
            protected Boolean MatchesAll(String[] values) {
                if ((this.terms != null)) {
                    Int32 i = 0;
                    for (
                    ; (i < values.Length); i = (i + 1)) {
                        if ((values[i] == null)) {
                            values[i] = String.Empty;
                        }
                    }
                    Int32 j = 0;
                    for (
                    ; (j < this.terms.Length); j = (j + 1)) {
                        if ((this.MatchesTerm(this.terms[j], values) == false)) {
                            return false;
                        }
                    }
                }
                return true;
            }
            
            /// <summary>
            /// An unquoted term matches when it occurs anywhere inside a lowercased value, so list
            /// matches arraylist. A quoted term has its quotes removed and must equal a whole value
            /// or one of the pieces between spaces, dots and plus signs; "list" matches
            /// system.collections.list through its last piece, but not arraylist.
            /// </summary>
            private Boolean MatchesTerm(String term, String[] values) {
                if (((term.StartsWith("\"") 
                            && term.EndsWith("\"")) 
                            == false)) {
                    Int32 k = 0;
                    for (
                    ; (k < values.Length); k = (k + 1)) {
                        if ((values[k].ToLower(CultureInfo.InvariantCulture).IndexOf(term) != -1)) {
                            return true;
                        }
                    }
                    return false;
                }
                term = term.Substring(1, (term.Length - 2));
                Int32 i = 0;
                for (
                ; (i < values.Length); i = (i + 1)) {
                    String value = values[i].ToLower(CultureInfo.InvariantCulture);
                    String[] parts = value.Split(new Char[] {
                                ' ',
                                '.',
                                '+'});
                    Int32 j = 0;
                    for (
                    ; (j < parts.Length); j = (j + 1)) {
                        if ((parts[j] == term)) {
                            return true;
                        }
                    }
                    if ((value == term)) {
                        return true;
                    }
                }
                return false;
            }
            
            /// <summary>
            /// Only Int32, Int64, Single and Double values are tested. A term counts only when its
            /// parsed object Equals the boxed value, which needs the same type: the term 5 parses
            /// to an Int32 and matches an Int32 5 but not a Double 5. Exact-match terms always
            /// carry quotes, which none of the parsers accept, so numbers never match in that mode.
            /// </summary>
            protected Boolean MatchesNumeric(Object value) {
                if ((this.terms != null)) {
                    if (((value is Int32) 
                                || ((value is Int64) 
                                || ((value is Single) 
                                || (value is Double))))) {
                        // Parsing happens once per filter, on the first numeric value; a new
                        // filter is built on every restart, so the cache never outlives its terms.
                        if ((this.numbers == null)) {
                            this.numbers = new Object[this.terms.Length];
                            Int32 i = 0;
                            for (
                            ; (i < this.terms.Length); i = (i + 1)) {
                                Object number = 0;
                                if (this.TryParseNumber(this.terms[i], ref number)) {
                                    this.numbers[i] = number;
                                }
                            }
                        }
                        Int32 j = 0;
                        for (
                        ; (j < this.numbers.Length); j = (j + 1)) {
                            if (((this.numbers[j] != null) 
                                        && this.numbers[j].Equals(value))) {
                                return true;
                            }
                        }
                    }
                }
                return false;
            }
            
            /// <summary>
            /// Tries, in order, hexadecimal after a 0x prefix, then Int32, Single and Double, and
            /// keeps the first that parses: 0xff gives the Int32 255, 42 gives 42, and 2.5 gives a
            /// Single. A 0x term that fails hex parsing stops there without trying the others.
            /// Terms are already lowercased, so 0XFF also takes the hex path. The decimal parsers
            /// use the current culture.
            /// </summary>
            private Boolean TryParseNumber(String text, ref Object value) {
                if (text.StartsWith("0x")) {
                    try {
                        value = Int32.Parse(text.Substring(2), NumberStyles.HexNumber);
                        return true;
                    }
                    catch (FormatException) {
                        return false;
                    }
                    catch (OverflowException) {
                        return false;
                    }
                }
                try {
                    value = Int32.Parse(text);
                    return true;
                }
                catch (FormatException) {
                }
                catch (OverflowException) {
                }
                try {
                    value = Single.Parse(text);
                    return true;
                }
                catch (FormatException) {
                }
                catch (OverflowException) {
                }
                try {
                    value = Double.Parse(text);
                    return true;
                }
                catch (FormatException) {
                }
                catch (OverflowException) {
                }
                return false;
            }
        }
        
        /// <summary>
        /// Matches names. Types are tested against their name, name with parameters, namespace and
        /// full name. Fields, properties and events are tested against their name and the declaring
        /// type's full name. Methods are also tested against each parameter name, so a parameter
        /// can satisfy a term.
        /// </summary>
        private class NameFilter : SearchPanel.SearchFilter, SearchPanel.IItemMatcher {
            
            public NameFilter(String text, Boolean exactMatch) : 
                    base(text, exactMatch) {
            }
            
            public Boolean Matches(Object value) {
                ITypeDeclaration typeDeclaration = (value as ITypeDeclaration);
                if ((typeDeclaration != null)) {
                    return this.MatchesAll(new String[] {
                                typeDeclaration.Name,
                                Reflector.Common.NameFormatter.GetNameWithParameters(typeDeclaration),
                                Reflector.Common.NameFormatter.GetNamespace(typeDeclaration),
                                Reflector.Common.NameFormatter.GetFullName(typeDeclaration)}) || this.MatchesAll(new String[] {
                                Reflector.Common.NameFormatter.GetFullName(typeDeclaration)});
                }
                IFieldDeclaration fieldDeclaration = (value as IFieldDeclaration);
                if ((fieldDeclaration != null)) {
                    return this.MatchesAll(new String[] {
                                fieldDeclaration.Name,
                                Reflector.Common.NameFormatter.GetFullName((fieldDeclaration.DeclaringType as ITypeReference))});
                }
                IMethodDeclaration methodDeclaration = (value as IMethodDeclaration);
                if ((methodDeclaration != null)) {
                    // Two slots hold the method name and declaring type, plus one per parameter; a
                    // method with three parameters gives five values.
                    String[] values = new String[(2 + methodDeclaration.Parameters.Count)];
                    values[0] = methodDeclaration.Name;
                    values[1] = Reflector.Common.NameFormatter.GetFullName((methodDeclaration.DeclaringType as ITypeReference));
                    Int32 i = 0;
                    for (
                    ; (i < methodDeclaration.Parameters.Count); i = (i + 1)) {
                        values[(i + 2)] = methodDeclaration.Parameters[i].Name;
                    }
                    return this.MatchesAll(values);
                }
                IPropertyDeclaration propertyDeclaration = (value as IPropertyDeclaration);
                if ((propertyDeclaration != null)) {
                    return this.MatchesAll(new String[] {
                                propertyDeclaration.Name,
                                Reflector.Common.NameFormatter.GetFullName((propertyDeclaration.DeclaringType as ITypeReference))});
                }
                IEventDeclaration eventDeclaration = (value as IEventDeclaration);
                if ((eventDeclaration != null)) {
                    return this.MatchesAll(new String[] {
                                eventDeclaration.Name,
                                Reflector.Common.NameFormatter.GetFullName((eventDeclaration.DeclaringType as ITypeReference))});
                }
                // Only reached for objects outside the five kinds, and Compare only calls the
                // matcher for those five.
                throw new NotSupportedException();
            }
        }
        
        /// <summary>
        /// Matches values rather than names: string and numeric literals in custom attribute
        /// arguments of any item, in field initializers, and in operands of selected method
        /// instructions. Strings follow the same term rules as names, and numbers go through
        /// MatchesNumeric.
        /// </summary>
        private class ConstantFilter : SearchPanel.SearchFilter, SearchPanel.IItemMatcher {
            
            public ConstantFilter(String text, Boolean exactMatch) : 
                    base(text, exactMatch) {
            }
            
            public Boolean Matches(Object value) {
                ITypeDeclaration typeDeclaration = (value as ITypeDeclaration);
                // A type can match only through its attributes; if they fail, every later cast
                // fails too and the method returns false.
                if (((typeDeclaration != null) 
                            && this.MatchesAttributes(typeDeclaration))) {
                    return true;
                }
                IFieldDeclaration fieldDeclaration = (value as IFieldDeclaration);
                if ((fieldDeclaration != null)) {
                    if (this.MatchesAttributes(fieldDeclaration)) {
                        return true;
                    }
                    ILiteralExpression literal = (fieldDeclaration.Initializer as ILiteralExpression);
                    if (((literal != null) 
                                && this.MatchesValue(literal.Value))) {
                        return true;
                    }
                }
                IMethodDeclaration methodDeclaration = (value as IMethodDeclaration);
                if ((methodDeclaration != null)) {
                    if (this.MatchesAttributes(methodDeclaration)) {
                        return true;
                    }
                    IMethodBody body = (methodDeclaration.Body as IMethodBody);
                    if ((body != null)) {
                        foreach (IInstruction instruction in body.Instructions) {
                            Int32 code = instruction.Code;
                            // Only instructions whose Code is one of these six values have their
                            // operand tested. The operand goes through MatchesValue, so only
                            // string and numeric operands can match.
                            if (((((code == 31) 
                                        || (code == 32)) 
                                        || (((code == 33) 
                                        || (code == 34)) 
                                        || ((code == 35) 
                                        || (code == 114)))) 
                                        && this.MatchesValue(instruction.Value))) {
                                return true;
                            }
                        }
                    }
                }
                IPropertyDeclaration propertyDeclaration = (value as IPropertyDeclaration);
                if (((propertyDeclaration != null) 
                            && this.MatchesAttributes(propertyDeclaration))) {
                    return true;
                }
                IEventDeclaration eventDeclaration = (value as IEventDeclaration);
                if ((eventDeclaration != null)) {
                    return this.MatchesAttributes(eventDeclaration);
                }
                return false;
            }
            
            /// <summary>
            /// Looks at every argument of every attribute. A member initializer argument
            /// contributes its Value, and only literal expressions are tested, so any other
            /// argument form never matches.
            /// </summary>
            private Boolean MatchesAttributes(Reflector.CodeModel.ICustomAttributeProvider provider) {
                foreach (ICustomAttribute attribute in provider.Attributes) {
                    foreach (IExpression argument in attribute.Arguments) {
                        ILiteralExpression literal = (argument as ILiteralExpression);
                        IMemberInitializerExpression initializer = (argument as IMemberInitializerExpression);
                        if ((initializer != null)) {
                            literal = (initializer.Value as ILiteralExpression);
                        }
                        if (((literal != null) 
                                    && this.MatchesValue(literal.Value))) {
                            return true;
                        }
                    }
                }
                return false;
            }
            
            /// <summary>
            /// Strings are matched as a single candidate against all terms. Int32, Int64, Single
            /// and Double go to MatchesNumeric, and other types such as Boolean never match. With
            /// an empty query every string matches, because MatchesAll returns true when there are
            /// no terms.
            /// </summary>
            private Boolean MatchesValue(Object value) {
                if ((value is String)) {
                    if (this.MatchesAll(new String[] {
                                ((String)(value))})) {
                        return true;
                    }
                }
                if (((value is Int32) 
                            || ((value is Int64) 
                            || ((value is Single) 
                            || (value is Double))))) {
                    return this.MatchesNumeric(value);
                }
                return false;
            }
        }
        
        /// <summary>
        /// A text box filling the bar, with four toggle buttons docked to the right and one-pixel
        /// labels between them. Text edits, kind clicks and exact-match clicks each raise
        /// PropertyChanged with a different property name, and the panel reads the state back
        /// through the getter methods.
        /// </summary>
        private class SearchBar : Control {
            
            private PropertyChangedEventHandler propertyChanged;
            
            private EventHandler downPressed;
            
            private ImageList imageList;
            
            private TextBox textBox;
            
            /// <summary>
            /// Starts at Types, the enum's first value, which agrees with the type button being
            /// checked at construction.
            /// </summary>
            private SearchKind searchKind;
            
            private ToggleButton typeButton;
            
            private ToggleButton memberButton;
            
            private ToggleButton constantButton;
            
            private ToggleButton exactMatchButton;
            
            public SearchBar() {
                this.imageList = Reflector.Common.BrowserImages.CreateImageList();
                this.textBox = new TextBox();
                this.textBox.TabIndex = 1;
                this.textBox.Dock = DockStyle.Fill;
                this.textBox.TextChanged += new EventHandler(this.OnTextBoxTextChanged);
                this.textBox.KeyDown += new KeyEventHandler(this.OnTextBoxKeyDown);
                this.textBox.SizeChanged += new EventHandler(this.OnTextBoxSizeChanged);
                this.Controls.Add(this.textBox);
                this.AddSeparator();
                this.typeButton = new ToggleButton();
                this.typeButton.Text = "Search Type";
                this.typeButton.Shortcut = (Keys.T | Keys.Control);
                this.typeButton.Checked = true;
                this.typeButton.Width = 22;
                this.typeButton.Dock = DockStyle.Right;
                this.typeButton.Image = this.imageList.Images[7];
                this.typeButton.Click += new EventHandler(this.OnSearchKindClick);
                this.Controls.Add(this.typeButton);
                this.AddSeparator();
                this.memberButton = new ToggleButton();
                this.memberButton.Text = "Search Member";
                this.memberButton.Shortcut = (Keys.M | Keys.Control);
                this.memberButton.Checked = false;
                this.memberButton.Width = 22;
                this.memberButton.Dock = DockStyle.Right;
                this.memberButton.Image = this.imageList.Images[103];
                this.memberButton.Click += new EventHandler(this.OnSearchKindClick);
                this.Controls.Add(this.memberButton);
                this.AddSeparator();
                this.constantButton = new ToggleButton();
                this.constantButton.Shortcut = (Keys.S | Keys.Control);
                this.constantButton.Text = "Search String or Constant";
                this.constantButton.Checked = false;
                this.constantButton.Width = 22;
                this.constantButton.Dock = DockStyle.Right;
                this.constantButton.Image = this.imageList.Images[37];
                this.constantButton.Click += new EventHandler(this.OnSearchKindClick);
                this.Controls.Add(this.constantButton);
                this.AddSeparator();
                this.exactMatchButton = new ToggleButton();
                this.exactMatchButton.Text = "Exact Match";
                this.exactMatchButton.Checked = false;
                this.exactMatchButton.Width = 22;
                this.exactMatchButton.Dock = DockStyle.Right;
                this.exactMatchButton.Image = this.imageList.Images[168];
                this.exactMatchButton.Click += new EventHandler(this.OnExactMatchClick);
                this.Controls.Add(this.exactMatchButton);
                this.AddSeparator();
            }
            
            /// <summary>
            /// Synchronized locks the instance while the handler is combined into the delegate
            /// field.
            /// </summary>
            [MethodImpl(MethodImplOptions.Synchronized)]
            public void add_PropertyChanged(PropertyChangedEventHandler value) {
                this.propertyChanged = ((PropertyChangedEventHandler)(Delegate.Combine(this.propertyChanged, value)));
            }
            
            /// <summary>
            /// Keeps exactly one kind checked. PerformClick has already flipped the clicked button,
            /// so clicking the checked type button turns it off and this handler turns it back on.
            /// Clicking Members unchecks the other two and sets the kind to Members. The event is
            /// raised even when the kind did not change.
            /// </summary>
            private void OnSearchKindClick(Object sender, EventArgs e) {
                if (Object.ReferenceEquals(sender, this.typeButton)) {
                    this.typeButton.Checked = true;
                    this.memberButton.Checked = false;
                    this.constantButton.Checked = false;
                    this.searchKind = SearchKind.Types;
                }
                if (Object.ReferenceEquals(sender, this.memberButton)) {
                    this.typeButton.Checked = false;
                    this.memberButton.Checked = true;
                    this.constantButton.Checked = false;
                    this.searchKind = SearchKind.Members;
                }
                if (Object.ReferenceEquals(sender, this.constantButton)) {
                    this.typeButton.Checked = false;
                    this.memberButton.Checked = false;
                    this.constantButton.Checked = true;
                    this.searchKind = SearchKind.Constants;
                }
                this.OnPropertyChanged(new PropertyChangedEventArgs("FilterType"));
            }
            
            private void OnTextBoxTextChanged(Object sender, EventArgs e) {
                this.OnPropertyChanged(new PropertyChangedEventArgs("FilterText"));
            }
            
            /// <summary>
            /// Marked handled so the text box does not also act on Down.
            /// </summary>
            private void OnTextBoxKeyDown(Object sender, KeyEventArgs e) {
                if ((e.KeyCode == Keys.Down)) {
                    this.OnDownPressed(EventArgs.Empty);
                    e.Handled = true;
                }
            }
            
            [MethodImpl(MethodImplOptions.Synchronized)]
            public void add_DownPressed(EventHandler value) {
                this.downPressed = ((EventHandler)(Delegate.Combine(this.downPressed, value)));
            }

            public void SelectAllText() {
                this.textBox.SelectAll();
            }
            
            public String GetFilterText() {
                return this.textBox.Text;
            }
            
            public SearchKind GetSearchKind() {
                return this.searchKind;
            }
            
            public Boolean IsExactMatch() {
                return this.exactMatchButton.Checked;
            }
            
            protected virtual void OnDownPressed(EventArgs e) {
                if ((this.downPressed != null)) {
                    this.downPressed(this, e);
                }
            }
            
            /// <summary>
            /// Offers the key to each toggle button and stops at the first that accepts it. A
            /// button accepts only its own shortcut, compared with modifiers included, and only
            /// while unchecked; Ctrl+T with types already selected is left for other handlers.
            /// </summary>
            internal Boolean ProcessShortcut(Keys keys) {
                foreach (Control control in this.Controls) {
                    SearchPanel.ToggleButton button = (control as SearchPanel.ToggleButton);
                    if (((button != null) 
                                && button.MatchesShortcut(keys))) {
                        return true;
                    }
                }
                return false;
            }
            
            private void OnExactMatchClick(Object sender, EventArgs e) {
                this.OnPropertyChanged(new PropertyChangedEventArgs("ExactMatch"));
            }
            
            /// <summary>
            /// Keeps the bar as tall as the text box and makes the three kind buttons one pixel
            /// wider than they are tall; the null checks let this run before the buttons exist.
            /// </summary>
            private void OnTextBoxSizeChanged(Object sender, EventArgs e) {
                this.Height = this.textBox.Height;
                if ((this.memberButton != null)) {
                    this.memberButton.Height = this.Height;
                    this.memberButton.Width = (this.Height + 1);
                }
                if ((this.typeButton != null)) {
                    this.typeButton.Height = this.Height;
                    this.typeButton.Width = (this.Height + 1);
                }
                if ((this.constantButton != null)) {
                    this.constantButton.Height = this.Height;
                    this.constantButton.Width = (this.Height + 1);
                }
            }
            
            /// <summary>
            /// A one-pixel label docked right that leaves a gap between neighboring controls.
            /// </summary>
            private void AddSeparator() {
                Label separator = new Label();
                separator.Dock = DockStyle.Right;
                separator.Width = 1;
                separator.Height = 1;
                this.Controls.Add(separator);
            }
            
            /// <summary>
            /// Focus on the bar itself passes to the text box, so the panel's Focus calls land in
            /// the input field.
            /// </summary>
            protected override void OnGotFocus(EventArgs e) {
                this.textBox.Focus();
                base.OnGotFocus(e);
            }
            
            /// <summary>
            /// Applies the sizing once when the handle is created, using the text box height at
            /// that point.
            /// </summary>
            protected override void OnHandleCreated(EventArgs e) {
                base.OnHandleCreated(e);
                this.OnTextBoxSizeChanged(this, EventArgs.Empty);
            }
            
            protected virtual void OnPropertyChanged(PropertyChangedEventArgs e) {
                if ((this.propertyChanged != null)) {
                    this.propertyChanged(this, e);
                }
            }
        }
        
        /// <summary>
        /// An owner-drawn button with a checked state, an image, an optional keyboard shortcut and
        /// a tooltip. A click by mouse or shortcut flips Checked and then raises Click, and the
        /// owner's Click handler decides whether to keep the new state.
        /// </summary>
        private class ToggleButton : Control {
            
            private EventHandler checkedChanged;
            
            /// <summary>
            /// Starts checked; SearchBar sets each button's state explicitly after creating it.
            /// </summary>
            private Boolean isChecked = true;
            
            private Boolean isHovered;
            
            private Boolean isPressed;
            
            private Image image;
            
            private ToolTip toolTip;
            
            private Keys shortcut;
            
            public ToggleButton() {
                this.TabStop = false;
            }
            
            internal Boolean MatchesShortcut(Keys keys) {
                if (((keys == this.Shortcut) 
                            && (this.Checked == false))) {
                    this.PerformClick();
                    return true;
                }
                return false;
            }
            
            protected virtual void OnCheckedChanged(EventArgs e) {
                if ((this.checkedChanged != null)) {
                    this.checkedChanged(this, e);
                }
            }
            
            /// <summary>
            /// Only a single left click marks the button pressed. Update right after Invalidate
            /// repaints at once, rather than waiting for the next paint cycle.
            /// </summary>
            protected override void OnMouseDown(MouseEventArgs e) {
                if (((e.Button == MouseButtons.Left) 
                            && (e.Clicks == 1))) {
                    this.isPressed = true;
                    this.Invalidate();
                    this.Update();
                }
                base.OnMouseDown(e);
            }
            
            protected override void OnMouseEnter(EventArgs e) {
                this.isHovered = true;
                this.Invalidate();
                this.Update();
                base.OnMouseEnter(e);
            }
            
            protected override void OnMouseLeave(EventArgs e) {
                this.isHovered = false;
                this.Invalidate();
                this.Update();
                base.OnMouseLeave(e);
            }
            
            /// <summary>
            /// The click fires only when isPressed was set by a matching single left press on this
            /// button, so a release after a double click does nothing.
            /// </summary>
            protected override void OnMouseUp(MouseEventArgs e) {
                if (((e.Button == MouseButtons.Left) 
                            && ((e.Clicks == 1) 
                            && (this.isPressed == true)))) {
                    this.isPressed = false;
                    this.Invalidate();
                    this.Update();
                    this.PerformClick();
                }
                base.OnMouseUp(e);
            }
            
            /// <summary>
            /// Centers the image: a 16 by 16 image on a 22 by 22 button is drawn at 3, 3. The text
            /// is never drawn and only feeds the tooltip.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e) {
                Image image = this.image;
                if ((image != null)) {
                    Size size = image.Size;
                    Point location = new Point(((this.Width 
                                    - size.Width) 
                                    / 2), ((this.Height 
                                    - size.Height) 
                                    / 2));
                    e.Graphics.DrawImage(image, location.X, location.Y);
                }
            }
            
            /// <summary>
            /// Pressed takes precedence over checked, and checked over hovered. Each state draws a
            /// one-pixel border inside the client area, which is why the rectangle is one pixel
            /// smaller than the control.
            /// </summary>
            protected override void OnPaintBackground(PaintEventArgs e) {
                if ((this.isPressed == true)) {
                    e.Graphics.FillRectangle(new SolidBrush(Color.FromArgb(170, 190, 220)), 0, 0, (this.Width - 1), (this.Height - 1));
                    e.Graphics.DrawRectangle(new Pen(Color.FromArgb(127, 157, 185), 1f), 0, 0, (this.Width - 1), (this.Height - 1));
                    return;
                }
                if ((this.Checked == true)) {
                    e.Graphics.FillRectangle(new SolidBrush(Color.FromArgb(220, 220, 250)), 0, 0, (this.Width - 1), (this.Height - 1));
                    e.Graphics.DrawRectangle(new Pen(Color.FromArgb(127, 157, 185), 1f), 0, 0, (this.Width - 1), (this.Height - 1));
                    return;
                }
                if ((this.isHovered == true)) {
                    base.OnPaintBackground(e);
                    e.Graphics.DrawRectangle(new Pen(Color.FromArgb(127, 157, 185), 1f), 0, 0, (this.Width - 1), (this.Height - 1));
                    return;
                }
                base.OnPaintBackground(e);
            }
            
            /// <summary>
            /// The state is flipped before Click is raised, so Click handlers see the new value.
            /// </summary>
            private void PerformClick() {
                this.Checked = (this.Checked == false);
                this.OnClick(EventArgs.Empty);
            }
            
            public Boolean Checked {
                get {
                    return this.isChecked;
                }
                set {
                    // Reassigning Text reruns its setter and rebuilds the tooltip, which picks up
                    // a shortcut set after the text, as happens for the type and member buttons.
                    this.Text = this.Text;
                    this.isChecked = value;
                    this.Invalidate();
                    this.OnCheckedChanged(EventArgs.Empty);
                }
            }
            
            public Image Image {
                set {
                    this.image = value;
                    this.Invalidate();
                }
            }
            
            public Keys Shortcut {
                get {
                    return this.shortcut;
                }
                set {
                    this.shortcut = value;
                }
            }
            
            /// <summary>
            /// Disposes any previous tooltip and creates one showing the text, followed by the
            /// shortcut in parentheses as formatted by KeysFormatter when a shortcut is set.
            /// InitialDelay 0 and ShowAlways make it appear at once, even when the form is
            /// inactive.
            /// </summary>
            public override String Text {
                get {
                    return base.Text;
                }
                set {
                    if ((this.toolTip != null)) {
                        this.toolTip.RemoveAll();
                        this.toolTip.Dispose();
                    }
                    base.Text = value;
                    String text = this.Text;
                    if ((this.Shortcut != Keys.None)) {
                        text = (text + (" (" + (Reflector.Common.KeysFormatter.KeysToString(this.Shortcut) + ")")));
                    }
                    this.toolTip = new ToolTip();
                    this.toolTip.InitialDelay = 0;
                    this.toolTip.ShowAlways = true;
                    this.toolTip.SetToolTip(this, text);
                }
            }
        }
        
        /// <summary>
        /// A details view with multiple selection. ItemActivate or Space sends a single selected
        /// result to the assembly browser, and clicking a header sorts by that column.
        /// </summary>
        private class ResultsList : ListView {
            
            private IAssemblyBrowser assemblyBrowser;
            
            private IWindowManager windowManager;
            
            public ResultsList() {
                this.View = View.Details;
                this.MultiSelect = true;
                this.AllowColumnReorder = true;
                this.FullRowSelect = true;
                this.HeaderStyle = ColumnHeaderStyle.Clickable;
                this.HideSelection = false;
                this.SmallImageList = Reflector.Common.BrowserImages.CreateImageList();
            }
            
            /// <summary>
            /// Does nothing unless exactly one item is selected. The cast holds because every item
            /// added to this list comes from CreateItem, which builds ResultItem subclasses.
            /// </summary>
            private void ActivateSelectedItem() {
                if ((this.SelectedItems.Count == 1)) {
                    SearchPanel.ResultItem item = ((SearchPanel.ResultItem)(this.SelectedItems[0]));
                    Object value = item.Value;
                    if ((value != null)) {
                        this.assemblyBrowser.ActiveItem = value;
                    }
                }
            }
            
            public void SetAssemblyBrowser(IAssemblyBrowser assemblyBrowser) {
                this.assemblyBrowser = assemblyBrowser;
            }
            
            public void SetWindowManager(IWindowManager windowManager) {
                this.windowManager = windowManager;
            }
            
            /// <summary>
            /// Each click installs a new comparer for that column and sorts ascending; clicking the
            /// same header again does not reverse the order.
            /// </summary>
            protected override void OnColumnClick(ColumnClickEventArgs e) {
                base.OnColumnClick(e);
                this.ListViewItemSorter = new SearchPanel.ResultsList.ColumnComparer(e.Column);
                this.Sorting = SortOrder.Ascending;
            }
            
            protected override void OnItemActivate(EventArgs e) {
                base.OnItemActivate(e);
                this.ActivateSelectedItem();
            }
            
            /// <summary>
            /// Space is consumed here, so it activates the selection instead of reaching the list's
            /// default handling.
            /// </summary>
            protected override Boolean ProcessDialogKey(Keys keyData) {
                if ((keyData == Keys.Space)) {
                    this.ActivateSelectedItem();
                    return true;
                }
                return base.ProcessDialogKey(keyData);
            }
            
            private class ColumnComparer : IComparer {
                
                private Int32 column;
                
                public ColumnComparer(Int32 column) {
                    this.column = column;
                }
                
                /// <summary>
                /// Compares the cell texts with String.CompareTo, which is culture-sensitive;
                /// column 0 is the item's own Text.
                /// </summary>
                public Int32 Compare(Object x, Object y) {
                    String left = (x as ListViewItem).SubItems[this.column].Text;
                    String right = (y as ListViewItem).SubItems[this.column].Text;
                    return left.CompareTo(right);
                }
            }
        }
        
        /// <summary>
        /// Keeps the declaration in Tag, so activation and the typed getters can recover it.
        /// </summary>
        private class ResultItem : ListViewItem {
            
            public Object Value {
                get {
                    return this.Tag;
                }
                set {
                    this.Tag = value;
                }
            }
        }
        
        private class PropertyItem : SearchPanel.ResultItem {
            
            public IPropertyDeclaration GetProperty() {
                return ((IPropertyDeclaration)(this.Value));
            }
            
            /// <summary>
            /// Fills the cells in the column order set by PrepareResults: property name, declaring
            /// type's full name and assembly. The icon index and the ARGB color come from
            /// ImageIndexResolver.
            /// </summary>
            public void SetProperty(IPropertyDeclaration value) {
                this.Value = value;
                this.ImageIndex = Reflector.Common.ImageIndexResolver.GetMemberImageIndex(value);
                this.ForeColor = Color.FromArgb(Reflector.Common.ImageIndexResolver.GetEffectiveMemberColorIndex(value));
                this.Text = value.Name;
                this.SubItems.Add(Reflector.Common.NameFormatter.GetFullName((value.DeclaringType as ITypeReference)));
                this.SubItems.Add(Reflector.Common.NameFormatter.GetAssembly((value.DeclaringType as ITypeReference)).ToString());
            }
            
            /// <summary>
            /// Gives the member's full name, which the Copy command writes for each selected row.
            /// </summary>
            public override String ToString() {
                return Reflector.Common.NameFormatter.GetMemberFullName(GetProperty());
            }
        }
        
        private class MethodItem : SearchPanel.ResultItem {
            
            public IMethodDeclaration GetMethod() {
                return ((IMethodDeclaration)(this.Value));
            }
            
            /// <summary>
            /// Same layout as properties, but the first cell includes the parameter list from
            /// GetNameWithParameters, so methods that share a name can be told apart.
            /// </summary>
            public void SetMethod(IMethodDeclaration value) {
                this.Value = value;
                this.ImageIndex = Reflector.Common.ImageIndexResolver.GetMemberImageIndex(value);
                this.ForeColor = Color.FromArgb(Reflector.Common.ImageIndexResolver.GetEffectiveMemberColorIndex(value));
                this.Text = Reflector.Common.NameFormatter.GetNameWithParameters(value);
                this.SubItems.Add(Reflector.Common.NameFormatter.GetFullName((value.DeclaringType as ITypeReference)));
                this.SubItems.Add(Reflector.Common.NameFormatter.GetAssembly((value.DeclaringType as ITypeReference)).ToString());
            }
            
            public override String ToString() {
                return Reflector.Common.NameFormatter.GetMemberFullName(GetMethod());
            }
        }
        
        private class FieldItem : SearchPanel.ResultItem {
            
            public IFieldDeclaration GetField() {
                return ((IFieldDeclaration)(this.Value));
            }
            
            /// <summary>
            /// Field name, declaring type and assembly fill the three cells, in the same order as
            /// the column headers.
            /// </summary>
            public void SetField(IFieldDeclaration value) {
                this.Value = value;
                this.ImageIndex = Reflector.Common.ImageIndexResolver.GetMemberImageIndex(value);
                this.ForeColor = Color.FromArgb(Reflector.Common.ImageIndexResolver.GetEffectiveMemberColorIndex(value));
                this.Text = value.Name;
                this.SubItems.Add(Reflector.Common.NameFormatter.GetFullName((value.DeclaringType as ITypeReference)));
                this.SubItems.Add(Reflector.Common.NameFormatter.GetAssembly((value.DeclaringType as ITypeReference)).ToString());
            }
            
            public override String ToString() {
                return Reflector.Common.NameFormatter.GetMemberFullName(GetField());
            }
        }
        
        private class EventItem : SearchPanel.ResultItem {
            
            public IEventDeclaration GetEvent() {
                return ((IEventDeclaration)(this.Value));
            }
            
            /// <summary>
            /// Event name, declaring type and assembly fill the three cells, in the same order as
            /// the column headers.
            /// </summary>
            public void SetEvent(IEventDeclaration value) {
                this.Value = value;
                this.ImageIndex = Reflector.Common.ImageIndexResolver.GetMemberImageIndex(value);
                this.ForeColor = Color.FromArgb(Reflector.Common.ImageIndexResolver.GetEffectiveMemberColorIndex(value));
                this.Text = value.Name;
                this.SubItems.Add(Reflector.Common.NameFormatter.GetFullName((value.DeclaringType as ITypeReference)));
                this.SubItems.Add(Reflector.Common.NameFormatter.GetAssembly((value.DeclaringType as ITypeReference)).ToString());
            }
            
            public override String ToString() {
                return Reflector.Common.NameFormatter.GetMemberFullName(GetEvent());
            }
        }
        
        private class TypeItem : SearchPanel.ResultItem {
            
            public ITypeDeclaration GetTypeDeclaration() {
                return ((ITypeDeclaration)(this.Value));
            }
            
            /// <summary>
            /// The cells hold the name with parameters, the namespace and the assembly, matching
            /// the Type and Namespace headers; ToString gives the full type name for Copy.
            /// </summary>
            public void SetTypeDeclaration(ITypeDeclaration value) {
                this.Value = value;
                this.ImageIndex = Reflector.Common.ImageIndexResolver.GetTypeImageIndex(value);
                this.ForeColor = Color.FromArgb(Reflector.Common.ImageIndexResolver.GetEffectiveTypeColorIndex(value));
                this.Text = Reflector.Common.NameFormatter.GetNameWithParameters(value);
                this.SubItems.Add(Reflector.Common.NameFormatter.GetNamespace(value));
                this.SubItems.Add(Reflector.Common.NameFormatter.GetAssembly(value).ToString());
            }
            
            public override String ToString() {
                return Reflector.Common.NameFormatter.GetFullName(GetTypeDeclaration());
            }
        }
        
        /// <summary>
        /// Decides both the column titles in PrepareResults and which matcher and enumerator flags
        /// the worker uses after a restart.
        /// </summary>
        private enum SearchKind {
            
            Types,
            
            Members,
            
            Constants,
        }
        
        /// <summary>
        /// Implemented by NameFilter and ConstantFilter. For an object outside the five declaration
        /// kinds, NameFilter throws NotSupportedException while ConstantFilter returns false.
        /// </summary>
        private interface IItemMatcher {
            
            Boolean Matches(Object value);
        }
    }
}
