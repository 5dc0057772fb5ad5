/*
 * A dialog that lists the entries of a zip or xap archive, loaded by browsing, by dropping a file
 * or through LoadZipFile. fileName holds the current archive; LoadZipFile sets it, and
 * FillFilesList and Open read it. Loading an archive selects every entry. The Open button stays
 * enabled only while something is selected. Open extracts just the selected entries into a local
 * "Unzipped" subdirectory and passes the extracted files to AssemblyLoader.
 */
using Reflector.AssemblyLoading;
using Reflector.CodeModel;
using Reflector.NS032;
using Reflector.PowerCommands.Common;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Reflector.NS058
{
    internal class FrmOpenZippedAssembly : Form
    {
        /// <summary>
        /// Path of the archive currently listed; null until one is loaded.
        /// </summary>
        private string fileName;
        private IAssemblyManager assemblyManager;
        private IContainer components;
        private Button cancelButton;
        private Button openButton;
        private Button browseButton;
        private ListView filesList;
        private ColumnHeader fileNameColumn;

        public FrmOpenZippedAssembly(IAssemblyManager assemblyManager)
        {
            InitializeComponent();
            this.assemblyManager = assemblyManager;

            // Drop handlers are attached here; filesList.AllowDrop is set in InitializeComponent.
            filesList.DragEnter += FilesList_DragEnter;
            filesList.DragDrop += FilesList_DragDrop;
        }		

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.cancelButton = new Button();
            this.openButton = new Button();
            this.browseButton = new Button();
            this.filesList = new ListView();
            this.fileNameColumn = new ColumnHeader();
            this.SuspendLayout();
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = DialogResult.Cancel;
            this.cancelButton.Location = new Point(321, 406);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new Size(75, 23);
            this.cancelButton.TabIndex = 1;
            this.cancelButton.Text = "&Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new EventHandler(this.CancelButtonClick);
            // 
            // openButton
            // 
            this.openButton.Enabled = false;
            this.openButton.Location = new Point(240, 406);
            this.openButton.Name = "openButton";
            this.openButton.Size = new Size(75, 23);
            this.openButton.TabIndex = 2;
            this.openButton.Text = "&Open";
            this.openButton.UseVisualStyleBackColor = true;
            this.openButton.Click += new EventHandler(this.OpenButtonClick);
            // 
            // browseButton
            // 
            this.browseButton.Location = new Point(13, 406);
            this.browseButton.Name = "browseButton";
            this.browseButton.Size = new Size(75, 23);
            this.browseButton.TabIndex = 3;
            this.browseButton.Text = "&Browse ...";
            this.browseButton.UseVisualStyleBackColor = true;
            this.browseButton.Click += new EventHandler(this.BrowseButtonClick);
            // 
            // filesList
            // 
            this.filesList.AllowDrop = true;
            this.filesList.Columns.AddRange(new ColumnHeader[] { this.fileNameColumn });
            this.filesList.Location = new Point(12, 12);
            this.filesList.Name = "filesList";
            this.filesList.Size = new Size(385, 379);
            this.filesList.TabIndex = 4;
            this.filesList.UseCompatibleStateImageBehavior = false;
            this.filesList.View = View.Details;
            this.filesList.SelectedIndexChanged += new EventHandler(this.FilesListSelectedIndexChanged);
            // 
            // fileNameColumn
            // 
            this.fileNameColumn.Text = "Assembly File Name";
            this.fileNameColumn.Width = 379;
            // 
            // FileListForm
            // 
            this.AcceptButton = this.openButton;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new Size(409, 436);
            this.Controls.Add(this.filesList);
            this.Controls.Add(this.browseButton);
            this.Controls.Add(this.openButton);
            this.Controls.Add(this.cancelButton);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FileListForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Open Zipped Assembly";
            this.ResumeLayout(false);
        }

        void FilesList_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop, false))
            {
                e.Effect = DragDropEffects.Copy;
            }
            else
            {
                e.Effect = DragDropEffects.None;
            }
        }

        /// <summary>
        /// Each dropped path that passes IsAssemblyFileName is loaded in turn. Each load replaces
        /// the list, so when several pass, only the last one stays listed.
        /// </summary>
        void FilesList_DragDrop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop, false))
            {
                // Yield file path
                string[] pathList = e.Data.GetData(DataFormats.FileDrop) as string[];
                foreach (string path in pathList)
                {
                    if (AssemblyFileChecker.IsAssemblyFileName(path))
                    {
                        this.LoadZipFile(path);
                    }
                }
            }
        }

        private void BrowseButtonClick(object sender, EventArgs e)
        {
            Browse();
        }

        void OpenButtonClick(object sender, EventArgs e)
        {
            Open();
            this.Close();
        }
      
        void CancelButtonClick(object sender, EventArgs e)
        {
            Close();
        }

        private void Browse()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "Zip files (*.zip)|*.zip|Xap files (*.xap)|*.xap";
            openFileDialog.Multiselect = false;

            // A file is loaded only if it still exists after the dialog closes.
            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                if (File.Exists(openFileDialog.FileName))
                {
                    this.LoadZipFile(openFileDialog.FileName);                    
                }
            }
        }

        public void LoadZipFile(string zipPath)
        {
            this.fileName = zipPath;
            this.FillFilesList();
        }

        /// <summary>
        /// Rebuilds the list from scratch and selects every entry, which triggers
        /// FilesListSelectedIndexChanged and enables Open. An archive with no entries leaves
        /// nothing selected.
        /// </summary>
        private void FillFilesList()
        {
            filesList.Items.Clear();

            foreach (string fileName in IOHelper.FileNamesInZip(this.fileName))
            {
                filesList.Items.Add(fileName);
            }

            for (int count = 0; count < filesList.Items.Count; count++)
            {
                filesList.SelectedIndices.Add(count);
            }
        }

        /// <summary>
        /// Only the names of the selected entries are extracted; the resulting files are loaded as
        /// one array.
        /// </summary>
        private void Open()
        {
            string path = IOHelper.CreateLocalReflectorSubDirectory("Unzipped");
            AssemblyLoader.LoadAssemblies(this.assemblyManager, IOHelper.ExtractFilesFromZip(this.fileName, path, this.SelectedItems(this.filesList)).ToArray());
        }
        
        void FilesListSelectedIndexChanged(object sender, EventArgs e)
        {
            openButton.Enabled = filesList.SelectedItems.Count > 0;
        }

        /// <summary>
        /// Copies the text of each selected item in selection order; the array is empty when
        /// nothing is selected.
        /// </summary>
        private string[] SelectedItems(ListView variable)
        {
            string[] listItems = new string[variable.SelectedItems.Count];
            for (int i = 0; i < variable.SelectedItems.Count; i++)
            {
                listItems[i] = variable.SelectedItems[i].Text;
            }

            return listItems;
        }
    }
}
