/*
 * A dialog for named assembly lists. LoadAssemblies fills one row per NamedStringList, keeps the
 * list in the row's Tag and shows an empty name as "-- Default --". CollectAssemblies writes row
 * texts back as names, turning the default marker back into an empty name, then refills the same
 * collection in row order and marks the selected row. SetEditable turns on label editing, the Add
 * and Remove buttons and the F2, Insert and Delete keys. The default row can never be renamed or
 * removed, and edited labels are refused when they are empty, duplicated, contain '|' or equal the
 * marker.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Globalization;

using Reflector.Common;

namespace Reflector.Documentation
{
	internal class FrmAssemblyList : FormBase
	{
		private ListView lvAssemblies = new System.Windows.Forms.ListView();
		private Label label1 = new System.Windows.Forms.Label();
		private Button button1 = new System.Windows.Forms.Button();
		private Button button2 = new System.Windows.Forms.Button();

		/// <summary>
		/// isEditable gates every edit path. isEditing is true only between BeforeLabelEdit and
		/// AfterLabelEdit, and ProcessDialogKey reads it. lists is the collection given to
		/// LoadAssemblies.
		/// </summary>
		bool isEditable;
		bool isEditing;
		AssemblyCollection lists;

		public FrmAssemblyList()
		{
			//
			// FrmAssemblyList
			//
			this.ClientSize = new System.Drawing.Size(390, 290);

			//
			// label1
			//
			this.label1 = new System.Windows.Forms.Label();
			this.label1.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.label1.Location = new System.Drawing.Point(8, 8);
			this.label1.Size = new System.Drawing.Size(380, 16);
			this.Controls.Add(this.label1);

			//
			// lvAssemblies
			//
			this.lvAssemblies = new System.Windows.Forms.ListView();
			ColumnHeader[] columns = new ColumnHeader[1] {
			  new ColumnHeader()
			};
			columns[0].Text = "Name";
			lvAssemblies.TabIndex = 1;
			lvAssemblies.Columns.AddRange(columns);
			
			lvAssemblies.Location = new System.Drawing.Point(8, 24);
			lvAssemblies.Size = new System.Drawing.Size(374, 226);
			columns[0].Width = 370;
			lvAssemblies.View = System.Windows.Forms.View.Details;

			lvAssemblies.HideSelection = false;
			lvAssemblies.MultiSelect = false;
			lvAssemblies.FullRowSelect = true;
			// On focus with no selection the first row is selected, and if no row has focus, the
			// selected row receives it.
			lvAssemblies.GotFocus += delegate { if (lvAssemblies.SelectedItems.Count == 0 && lvAssemblies.Items.Count > 0) lvAssemblies.Items[0].Selected = true; if (lvAssemblies.FocusedItem == null) foreach(ListViewItem item in lvAssemblies.Items) if (item == lvAssemblies.SelectedItems[0]) item.Focused = true; };
			// Activating a row presses the accept button, so a double-click or Enter closes the
			// dialog with OK.
			lvAssemblies.ItemActivate += delegate { this.AcceptButton.PerformClick(); };
			lvAssemblies.KeyDown += delegate (object sender, KeyEventArgs e)
			{
				if (isEditable)
				{
					// F2 renames, Insert adds and Delete removes, only while the dialog is
					// editable; the default entry is never opened for renaming or removed.
					if (e.KeyData == Keys.F2 && this.lvAssemblies.SelectedItems.Count == 1 && this.lvAssemblies.SelectedItems[0].Text != "-- Default --")
					{
						this.lvAssemblies.SelectedItems[0].BeginEdit();
						e.Handled = true;
					}
					if (e.KeyData == Keys.Insert) AddAssemblyList();
					if (e.KeyData == Keys.Delete && this.lvAssemblies.SelectedItems.Count == 1 && this.lvAssemblies.SelectedItems[0].Text != "-- Default --") RemoveAssemblyList();
				}
			};
			lvAssemblies.BeforeLabelEdit += delegate (object sender, LabelEditEventArgs e)
			{
				// The default row is refused for editing; any other row sets isEditing so
				// ProcessDialogKey leaves Enter and Escape to the editor.
				if (lvAssemblies.Items[e.Item].Text == "-- Default --")
				{
					e.CancelEdit = true;
					return;
				}

				this.isEditing = true;
			};

			lvAssemblies.AfterLabelEdit += delegate (object sender, LabelEditEventArgs e)
			{
				// isEditing is cleared first, so Enter and Escape return to normal dialog handling
				// even when the new label is refused.
				this.isEditing = false;
				if (!e.CancelEdit)
				{
					ListViewItem li = lvAssemblies.Items[e.Item];

					// Setting CancelEdit keeps the row's previous text; the checks below run
					// independently of one another.
					if (e.Label != null &&
						ItemExist(e.Label))
					{
						MessageBox.Show(this, "Label '" + e.Label + "' already exists.", StringTable.GetString("ApplicationName"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
						e.CancelEdit = true;
					}

					if (e.Label != null)
					{
						// The default marker is refused because CollectAssemblies would turn it
						// into an empty name.
						if (e.Label.Length == 0 || 
							e.Label.IndexOf('|') != -1 ||
							e.Label == "-- Default --")
						{
							MessageBox.Show(this, "Label is empty or using invalid characters.", StringTable.GetString("ApplicationName"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
							e.CancelEdit = true;
						}
					}

					// A null Label means no new text was committed, and the row's current text is
					// still compared with the other rows, excluding itself.
					if (e.Label == null &&
						ItemExist(li))
					{
                        MessageBox.Show(this, "Label '" + li.Text + "' already exists.", StringTable.GetString("ApplicationName"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
						e.CancelEdit = true;
					}
				}
			};

		lvAssemblies.SelectedIndexChanged += (s, e) =>
		{
			// With exactly one selected row, Remove is enabled unless that row is the default;
			// with no selection the button keeps its state.
			if (lvAssemblies.SelectedItems.Count == 1)
			{
				this.button2.Enabled = lvAssemblies.SelectedItems[0].Text != "-- Default --";
			}
		};
			this.Controls.Add(lvAssemblies);

			//
			// button1
			//
			this.button1.FlatStyle = FlatStyle.System;
			this.button1.Location = new System.Drawing.Point(8, 258);
			this.button1.Size = new System.Drawing.Size(75, 23);
			this.button1.Text = "&Add";
			this.button1.TabIndex = 2;
			this.button1.Click += delegate { AddAssemblyList(); };
			// isEditable is still false here, so Add and Remove stay hidden until
			// SetEditable(true).
			this.button1.Visible = this.isEditable;
			this.Controls.Add(this.button1);

			//
			// button2
			//
			this.button2.FlatStyle = FlatStyle.System;
			this.button2.Location = new System.Drawing.Point(88, 258);
			this.button2.Size = new System.Drawing.Size(75, 23);
			this.button2.Text = "&Remove";
			this.button2.TabIndex = 3;
			this.button2.Click += delegate { RemoveAssemblyList(); };
			this.button2.Visible = this.isEditable;
			this.Controls.Add(this.button2);

			//
			// button3
			//
			Button button3 = new System.Windows.Forms.Button();
			button3.FlatStyle = FlatStyle.System;
			button3.Location = new System.Drawing.Point(227, 258);
			button3.Text = StringTable.GetString("Accept");
			button3.Size = new System.Drawing.Size(75, 23);
			button3.TabIndex = 4;
			button3.DialogResult = DialogResult.OK;
			this.Controls.Add(button3);
			this.AcceptButton = button3;

			//
			// button4
			//
			Button button4 = new System.Windows.Forms.Button();
			button4.FlatStyle = FlatStyle.System;
			button4.Location = new System.Drawing.Point(307, 258);
			button4.Text = StringTable.GetString("Cancel");
			button4.Size = new System.Drawing.Size(75, 23);
			button4.TabIndex = 5;
			this.Controls.Add(button4);
			this.CancelButton = button4;
		}

		public void															SetDescription(string value)
		{
			this.label1.Text = value;
		}

		void																AddAssemblyList()
		{
			// The new row gets a unique generated name and an empty NamedStringList, then opens
			// for renaming. BeginEdit relies on LabelEdit, which SetEditable(true) turns on, and
			// the button and key that call this work only then.
			ListViewItem li = new ListViewItem();
			li.Text = this.GetDefaultLabel();
			li.Tag = new NamedStringList();
			li.Selected = true;
			this.lvAssemblies.Items.Add(li);
			li.BeginEdit();
		}

		public void															LoadAssemblies(AssemblyCollection value)
		{
			// The reference is kept, so CollectAssemblies clears and refills this same collection
			// object.
			this.lists = value;
			this.lvAssemblies.Items.Clear();

			foreach(NamedStringList assemblyList in this.lists)
			{
				ListViewItem li = new ListViewItem();
				li.Text = (assemblyList.Name == null || assemblyList.Name.Length == 0) ? "-- Default --" : assemblyList.Name;
				li.Tag = assemblyList;
				this.lvAssemblies.Items.Add(li);
				if (assemblyList == this.lists.GetSelected())
				{
					li.Selected = true;
				}
			}
		}

		public AssemblyCollection											CollectAssemblies()
		{
			// LoadAssemblies must run first. The Tag objects are the loaded NamedStringList
			// instances, so names are written into them, and lists whose rows were removed in the
			// dialog drop out of the collection.
			this.lists.Clear();

			foreach(ListViewItem li in this.lvAssemblies.Items)
			{
				NamedStringList assemblyList = (NamedStringList) li.Tag;
				assemblyList.Name = (li.Text == "-- Default --" ? string.Empty : li.Text);
				this.lists.Add(assemblyList);
				if (li.Selected) this.lists.SetSelected(assemblyList);
			}
			return this.lists;
		}

		public void															SetEditable(bool isEditable)
		{
			// Applies only on a change; LabelEdit and both buttons follow the flag.
			if (isEditable != this.isEditable)
			{
				this.isEditable = isEditable;
				this.lvAssemblies.LabelEdit = isEditable;
				this.button1.Visible = isEditable;
				this.button2.Visible = isEditable;
			}
		}

		public void															SetAcceptText(string value)
		{
			(this.AcceptButton as Button).Text = value;
		}

		public void															SetCancelText(string value)
		{
			(this.CancelButton as Button).Text = value;
		}

		void																RemoveAssemblyList()
		{
			if (this.lvAssemblies.SelectedItems.Count == 1)
			{
				// After a confirmed removal, the row now at the same index is selected, or the
				// previous one if the last row was removed: with three rows, removing index 2
				// leaves two rows and selects index 1. The callers keep the default row from being
				// removed.
				int index = this.lvAssemblies.SelectedIndices[0];
				string message = String.Format(CultureInfo.InvariantCulture, "Do you want to remove '{0}'?", this.lvAssemblies.Items[index].Text);
				if (MessageBox.Show(this, message, StringTable.GetString("ApplicationName"), MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes)
				{
					this.lvAssemblies.Items.RemoveAt(index);
					if (this.lvAssemblies.Items.Count > 0)
					{
						if (index < this.lvAssemblies.Items.Count)
						{
							this.lvAssemblies.Items[index].Selected = true;
						}
						else
						{
							this.lvAssemblies.Items[index-1].Selected = true;
						}
					}
				}
			}
		}

		string GetDefaultLabel()
		{
			// Counts up from 1 until no row has that text: with rows "New List 1" and "New List 2"
			// it returns "New List 3".
			string label = string.Empty;
			int i = 1;
			do
			{
				label = "New List " + i.ToString(CultureInfo.InvariantCulture);
				i++;
			}
			while (ItemExist(label));
			return label;
		}

		/// <summary>
		/// Ordinal, case-sensitive match against every row, including the row being edited.
		/// </summary>
		bool ItemExist(string label )
		{
			for(int i = 0; i < lvAssemblies.Items.Count; i++)
			{
                ListViewItem item = lvAssemblies.Items[i];
				if (label == item.Text) return true;
			}
			return false;
		}

		/// <summary>
		/// The same match, but the given row is skipped by reference, so only another row with
		/// equal text counts.
		/// </summary>
		bool ItemExist(ListViewItem li)
		{
			foreach (ListViewItem item in lvAssemblies.Items)
			{
				if (item.Text == li.Text && li != item)
					return true;

			}

			return false;
		}

		protected override bool ProcessDialogKey(Keys keyData)
		{
			// While a label is being edited, Enter and Escape return false even with modifiers, so
			// the accept and cancel buttons don't handle them.
			if (this.isEditing)
			{
				Keys k = keyData & Keys.KeyCode;

				if (k == Keys.Return || k == Keys.Escape) return false;
			}
			return base.ProcessDialogKey(keyData);
		}
	}
}
