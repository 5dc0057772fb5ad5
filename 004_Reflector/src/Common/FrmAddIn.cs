/*
 * Dialog that lists the loaded add-ins and lets the user load more from files or unload the
 * selected one, with an IPluginManager holding the actual set. SetPluginManager must be called
 * before the dialog is used, because it stores the manager and fills the list. Every add or remove
 * goes through the manager and then rebuilds the whole list with Populate. Each row is a
 * PluginListViewItem that keeps its plugin in Tag, so removing a row can hand that same plugin
 * object back to the manager.
 */
namespace Reflector.Common
{
    using System;
    using System.Drawing;
    using Reflector;
    using System.Reflection;
    using System.IO;
    using System.Windows.Forms;
    using Reflector.Documentation;

    sealed class FrmAddIn: FormBase
    {
        /// <summary>
        /// Set only through SetPluginManager; the button handlers and Populate use it without a
        /// null check.
        /// </summary>
        IPluginManager pluginManager;
        private ListView list = new ListView();
        private Button bAdd = new Button();
        private Button bRemove = new Button();

        public FrmAddIn()
        {                           
            this.Text = "Add-Ins";
            this.ClientSize = new Size(390, 258);

            System.Windows.Forms.Button button1 = new System.Windows.Forms.Button();
            button1.FlatStyle = System.Windows.Forms.FlatStyle.System;
            button1.Location = new System.Drawing.Point(302, 24);
            button1.Text = "&Close";
            button1.Size = new System.Drawing.Size(75, 23);
            button1.TabIndex = 0;
            // The Close button returns OK and is both the accept and the cancel button, so Enter
            // and Escape both close the dialog.
            button1.DialogResult  = DialogResult.OK;
            Controls.Add(button1);

            this.AcceptButton = button1;
            this.CancelButton = button1;

            bAdd.FlatStyle = System.Windows.Forms.FlatStyle.System;
            bAdd.Location = new System.Drawing.Point(302, 56);
            bAdd.Text = "&Add...";
            bAdd.Size = new System.Drawing.Size(75, 23);
            bAdd.TabIndex = 1;
            bAdd.Click += new System.EventHandler(OnAddClick);
            this.Controls.Add(bAdd);

            bRemove.FlatStyle = System.Windows.Forms.FlatStyle.System;
            bRemove.Location = new System.Drawing.Point(302, 88);
            bRemove.Text = "&Remove";
            bRemove.Size = new System.Drawing.Size(75, 23);
            bRemove.TabIndex = 2;
            bRemove.Click += new System.EventHandler(OnRemoveClick);
            this.Controls.Add(bRemove);

            System.Windows.Forms.Label label1 = new System.Windows.Forms.Label();
            label1.FlatStyle = System.Windows.Forms.FlatStyle.System;            
            label1.Location = new System.Drawing.Point(8, 8);
            label1.Text = "Add-Ins available:";
            label1.Size = new System.Drawing.Size(100, 16);
            this.Controls.Add(label1);

            ColumnHeader[] columnHeaders = new ColumnHeader[2];
            columnHeaders[0] = new System.Windows.Forms.ColumnHeader();            
            columnHeaders[0].Text = "Name";
            columnHeaders[0].Width = 200;
            columnHeaders[1] = new System.Windows.Forms.ColumnHeader();
            columnHeaders[1].Text = "Location";
            columnHeaders[1].Width = 500;

            // Recreates the list, replacing the instance from the field initializer, before its
            // columns and events are set.
            list = new ListView();            
            list.TabIndex = 0;
            list.Location = new System.Drawing.Point(8, 24);
            list.Size = new System.Drawing.Size(286, 226);
            list.View = System.Windows.Forms.View.Details;
            // Columns are Name then Location; their widths of 200 and 500 add up to more than the
            // list's 286 pixels, so the details view scrolls sideways.
            list.Columns.AddRange(columnHeaders);
            list.MultiSelect = false;
            list.FullRowSelect = true;
            list.GotFocus += new EventHandler(OnFocus);
            list.SelectedIndexChanged += new EventHandler(OnList);
            this.Controls.Add(list);
        }

        public void SetPluginManager(IPluginManager pluginManager)
        {
            this.pluginManager = pluginManager;
            this.Populate();
        }

        private void OnAddClick(object sender, System.EventArgs e)
        {
            System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog();
            dialog.Filter = StringTable.GetString("AssemblyFilter");
            // Starts the file dialog in the directory of the module that defines
            // INotifyPropertyChanged.
            dialog.InitialDirectory = Path.GetDirectoryName(typeof(INotifyPropertyChanged).Module.FullyQualifiedName);
            dialog.Title = "Add New Add-In";     
            dialog.Multiselect = true;
            DialogResult result = DialogResult.None;
            // If ShowDialog throws InvalidOperationException, the error is shown and result stays
            // None, so nothing is loaded.
            try
            {
            	result = dialog.ShowDialog(this);
            }
            catch(InvalidOperationException ex)
            {           
                System.Windows.Forms.MessageBox.Show(null, ex.Message, StringTable.GetString("ApplicationName"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            
            if (result == DialogResult.OK)
            { 
            	// Passes all chosen files at once, then rebuilds the list from the manager rather
            	// than adding rows one by one.
            	pluginManager.Load(dialog.FileNames);
            	this.Populate();
            }
        }

        private void OnRemoveClick(object sender, System.EventArgs e)
        {
            // With MultiSelect off, at most one row is selected. The row is taken out of the list,
            // its plugin is unloaded, and the list is rebuilt from the manager's current plugins.
            if (list.SelectedItems.Count != 0)
            {
                foreach(PluginListViewItem item in list.SelectedItems)
                {
                    item.Remove();
                    this.pluginManager.Unload( item.GetPlugin() );
                }
                this.Populate();
            }
        }

        private void OnFocus(object sender, EventArgs e)
        {
            // When the list gains focus with nothing selected, the first row is focused and
            // selected, which raises SelectedIndexChanged and so enables Remove.
            if (list.SelectedItems.Count == 0 && list.Items.Count > 0)
            {
                list.Items[0].Focused = true;
                list.Items[0].Selected = true;
            }
        }

        private void OnList(object sender, EventArgs e)
        {
            // Remove is enabled only while a row is selected.
            this.bRemove.Enabled = list.SelectedItems.Count != 0;
        }

        /// <summary>
        /// Clears and refills the list from GetPlugins, so the rows mirror what the manager holds.
        /// </summary>
        private void Populate()
        {
            list.Items.Clear();
            foreach(IPlugin plugin in this.pluginManager.GetPlugins())
            {
                PluginListViewItem item = new PluginListViewItem();
                item.SetPlugin(plugin);
                list.Items.Add(item);
            }
        }

        #region PluginListViewItem

        /// <summary>
        /// Row that keeps its IPlugin in Tag; SetPlugin fills the Name column with the plugin name
        /// and adds the location as the second column's sub-item.
        /// </summary>
        sealed class PluginListViewItem : ListViewItem
        {
            public IPlugin GetPlugin()
            {
                return (IPlugin)this.Tag;
            }

            public void SetPlugin(IPlugin plugin)
            {
                this.Tag = plugin;
                this.ImageIndex = 151;
                this.Text = plugin.Name;
                this.SubItems.Add(plugin.Location);
            }
        }
        #endregion
    }
}
