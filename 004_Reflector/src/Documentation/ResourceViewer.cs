/*
 * Shows the bytes of a selected resource in a child control chosen by the file extension of the
 * resource name. A `.resources` file gets an entry list, bitmap, icon and cursor formats get an
 * image view, known text formats get a text box, and anything else gets a hex dump. Setting Value
 * stores the resource, and once the control has a parent, UpdateSelection fetches its bytes and
 * DisplayContent dispatches on the extension. GetVisual and SetVisual keep at most one child in
 * place and reuse it when it already has the needed type. The nested list view adds copy, save and
 * open actions for entries holding a byte array or memory stream.
 */
using System;
using System.IO;
using System.Globalization;
using System.Collections;
using System.Windows.Forms;
using System.Drawing;
using System.Text;
using System.Collections.Generic;

using Reflector;
using Reflector.CodeModel;

using Reflector.Common;

namespace Reflector.Documentation
{
	/// <summary>
	/// Fills its parent and takes no tab stop; it draws nothing itself and only hosts whichever
	/// viewer SetVisual installed.
	/// </summary>
	internal sealed class ResourceViewer : Control
	{
		/// <summary>
		/// Passed to each new ResourceListView, which registers its context menu through it.
		/// </summary>
		private ICommandBarManager commandBarManager;
		/// <summary>
		/// Last object given to Value; only an IResource is displayed, any other object clears the
		/// view.
		/// </summary>
		private object resource;

		public ResourceViewer(ICommandBarManager commandBarManager)
		{
			this.TabStop = false;
			this.Dock = DockStyle.Fill;
			this.commandBarManager = commandBarManager;
		}

		/// <summary>
		/// Both a null byte content and a non-resource value end with no child control, leaving the
		/// area empty.
		/// </summary>
		private void UpdateSelection()
		{
			if (resource is IResource)
			{
				byte[] data = new ResourceContent((IResource)resource).Value;

				if (data != null)
					DisplayContent(((IResource)resource).Name, data);
				else
					SetVisual(null);
			}
			else
				SetVisual(null);
		}

		/// <summary>
		/// The name is used only for its extension; the bytes are wrapped in one MemoryStream that
		/// the chosen branch reads.
		/// </summary>
		private void DisplayContent(string filename, byte[] content)
		{
			MemoryStream stream = new MemoryStream(content);

			// extract file extension
			string extension = string.Empty;

			// If the name holds characters a path may not contain, the extension stays empty and
			// the content falls through to the hex dump.
			try {
				extension = Path.GetExtension(filename);
			}
			catch (ArgumentException) {
				// ignore invalid path character exceptions
			}

			// Lower-casing with the invariant culture makes the match case-insensitive, so
			// "Logo.PNG" goes to the image branch.
			switch (extension.ToLower(CultureInfo.InvariantCulture))
			{
				case ".resources":
					// Each listed failure while reading the resource set is shown as text in place
					// of the list, so the user still gets a message.
					try {
						ResourceSet resourceFile = new ResourceSet(stream);
						// Reusing an existing list view keeps its columns and context menu; only a
						// new one registers another menu.
						ResourceListView contentVisualizer = GetVisual() as ResourceListView;

						if (contentVisualizer == null)
							contentVisualizer = new ResourceListView(commandBarManager);

						SetVisual(contentVisualizer);

						contentVisualizer.Value = resourceFile;
					}
					catch (InvalidOperationException e) { // invalid content
						ShowText(e.Message);
					}
					catch (NotSupportedException e) { // version not supported
						ShowText(e.Message);
					}
					catch (IOException e) { // possible file stream corruption
						ShowText(e.Message);
					}
					catch (ArgumentOutOfRangeException e) { // read/write outside bytes range
						ShowText(e.Message);
					}
					break;

				case ".bmp":
				case ".emf":
				case ".exif":
				case ".gif":
				case ".jpeg":
				case ".jpg":
				case ".png":
				case ".tif":
				case ".tiff":
				case ".wmf":
					try {
						// Data that Bitmap cannot decode raises ArgumentException; the message box
						// reports it and the previous viewer stays in place, since DisplayImage is
						// never reached.
						DisplayImage(new Bitmap(stream));
					}
					catch (ArgumentException e) { // invalid format
						MessageBox.Show(null, e.Message, StringTable.GetString("ApplicationName"), MessageBoxButtons.OK, MessageBoxIcon.Error);
					}
					break;

				case ".ico":
					try {
						// Icons are converted to a bitmap so they go through the same image view
						// as other formats.
						DisplayImage(new Icon(stream).ToBitmap());
					}
					catch (ArgumentOutOfRangeException e) { // invalid image size/depth/format
						MessageBox.Show(null, e.Message, StringTable.GetString("ApplicationName"), MessageBoxButtons.OK, MessageBoxIcon.Error);
					}
					break;

				case ".cur":
					// Cursors are rendered onto a bitmap by ShowCursor and then shown like an
					// image.
					ShowCursor(new Cursor(stream));
					break;

				case ".js":
				case ".cs":
				case ".vb":
				case ".txt":
				case ".xml":
				case ".xaml":
				case ".xsl":
				case ".xslt":
				case ".xsd":
				case ".dtd":
				case ".css":
				case ".htm":
				case ".html":
				case ".mht":
				case ".asp":
				case ".aspx":
				case ".ini":
				case ".manifest":
				case ".config":
					// The reader detects the encoding from a byte order mark and otherwise reads
					// UTF-8; disposing it also closes the memory stream.
					using (StreamReader streamReader = new StreamReader(stream))
						ShowText(streamReader.ReadToEnd());
					break;

				default:
					// Unknown or empty extensions get the hex dump.
					ShowBinary(stream);
					break;
			}
		}

		/// <summary>
		/// Also called by the .resources branch to report read errors; an existing TextViewer is
		/// reused and only its text replaced.
		/// </summary>
		public void ShowText(string text)
		{
			TextViewer visualizer = GetVisual() as TextViewer;

			if (visualizer == null)
				visualizer = new TextViewer();

			SetVisual(visualizer);

			visualizer.Value = text;
		}

		/// <summary>
		/// Copies the whole stream into a byte array and hands it to a HexViewer, reusing one if it
		/// is already shown.
		/// </summary>
		public void ShowBinary(Stream stream)
		{
			HexViewer visualizer = GetVisual() as HexViewer;

			if (visualizer == null)
				visualizer = new HexViewer();

			SetVisual(visualizer);

			// Rewinds first so the dump always starts at the first byte, whatever was read before.
			stream.Position = 0;

			int length = (int)stream.Length;

			byte[] data = new byte[length];

			stream.Read(data, 0, length);

			visualizer.Value = data;
		}

		/// <summary>
		/// Draws the cursor over a dark cyan rectangle of the cursor's own size, giving its
		/// transparent pixels a visible background in the image view.
		/// </summary>
		public void ShowCursor(Cursor cursor)
		{
			Size size = cursor.Size;

			Bitmap image = new Bitmap(size.Width, cursor.Size.Height);

			Graphics graphics = Graphics.FromImage(image);

			graphics.FillRectangle(new SolidBrush(Color.DarkCyan), 0, 0, image.Width, image.Height);
			cursor.Draw(graphics, new Rectangle(0, 0, image.Width, image.Height));

			DisplayImage(image);
		}

		private void DisplayImage(Image image)
		{
			ImageViewer visualizer = GetVisual() as ImageViewer;

			if (visualizer == null)
				visualizer = new ImageViewer();

			SetVisual(visualizer);

			// Images ImageAnimator can animate, such as multi-frame GIFs, are copied into a new
			// Bitmap holding only the current frame, so the view shows a still image.
			if (!ImageAnimator.CanAnimate(image))
				visualizer.Value = image;
			else
				visualizer.Value = new Bitmap(image);
		}

		/// <summary>
		/// Returns the hosted viewer only when exactly one child exists; otherwise null, which
		/// makes callers create a new viewer.
		/// </summary>
		private Control GetVisual()
		{
			if (this.Controls.Count == 1)
				return this.Controls[0];

			return null;
		}

		/// <summary>
		/// Does nothing when control is already the hosted child, so a reused viewer stays put;
		/// otherwise the old child is removed and the new one added, or none when control is null.
		/// </summary>
		private void SetVisual(Control control)
		{
			if (!object.ReferenceEquals(control, GetVisual()))
			{
				Controls.Clear();

				if (control != null)
					Controls.Add(control);
			}
		}

		/// <summary>
		/// Write-only; the viewer is built only when the control already has a parent, otherwise
		/// the value is just kept in resource.
		/// </summary>
		public object Value
		{
			set
			{
				resource = value;

				if (Parent != null)
					UpdateSelection();
			}
		}

		#region Class HexViewer

		/// <summary>
		/// Read-only, non-wrapping monospaced text box that shows bytes as a hex dump.
		/// </summary>
		private sealed class HexViewer : TextBox
		{
			private byte[] content;

			public HexViewer()
			{
				this.Dock = DockStyle.Fill;
				this.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(255)), ((System.Byte)(255)), ((System.Byte)(225)));
				this.Multiline = true;
				this.ReadOnly = true;
				this.WordWrap = false;
				this.Font = new Font("Courier New", 7.5f); 
				ScrollBars = ScrollBars.Both;
			}

			public byte[] Value
			{
				set
				{
					content = value;

					// generate hex-dump text
					using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture))
					{
						// Each line covers 16 bytes: a six-digit hex offset, sixteen two-digit
						// bytes with blank slots past the end, then the same bytes as ASCII with
						// control characters as dots. For example, 20 bytes give lines at 000000
						// and 000010, the second with four bytes and twelve blank slots.
						for (int offset = 0; offset < value.Length; offset += (4 * 4))
						{
							// convert address
							writer.Write(offset.ToString("X6", CultureInfo.InvariantCulture));
							writer.Write(": ");

							// Output stops at offset 4096: that line holds only its offset and
							// "...", so at most 256 full lines, 4096 bytes, are shown.
							if (offset >= 4096)
							{
								writer.Write("...");
								break; // abrupt end if content exceeds 4 Ko
							}

							for (int index = offset; index < offset + (4 * 4); ++index)
							{
								writer.Write((index < value.Length ? value[index].ToString("X2", CultureInfo.InvariantCulture) : "  "));
								writer.Write(" ");
							}

							writer.Write(" ");

							for (int index = offset; index < offset + (4 * 4); ++index)
							{
								if (index < value.Length)
								{
									// Bytes above 127 have no ASCII character and decode to '?',
									// so they appear as question marks.
									char[] chars = System.Text.Encoding.ASCII.GetChars(new byte[1] { value[index] });
									writer.Write(char.IsControl(chars[0]) ? '.' : chars[0]);
								}
							}

							writer.WriteLine();
						}

						writer.Flush();

						Text = writer.ToString();
					}
				}
			}
		}

		#endregion

		#region Class TextViewer

		/// <summary>
		/// Read-only text box with a monospaced font and both scroll bars, used for text resources
		/// and error messages.
		/// </summary>
		private class TextViewer : TextBox
		{
			private string content;

			public TextViewer()
			{
				this.Dock = DockStyle.Fill;
				this.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(255)), ((System.Byte)(255)), ((System.Byte)(225)));
				this.Multiline = true;
				this.ReadOnly = true;
				ScrollBars = ScrollBars.Both;
				this.WordWrap = false;
				this.Font = new Font("Courier New", 8.25f); 
			}

			/// <summary>
			/// A value set while hidden is moved into Text on the next visibility change, then
			/// cleared so it is applied only once.
			/// </summary>
			protected override void OnVisibleChanged(EventArgs e)
			{
				base.OnVisibleChanged(e);

				if (content != null)
				{
					Text = content;
					content = null;
				}
			}

			public string Value
			{
				set
				{
					// Text is assigned directly only while the box is visible; otherwise it waits
					// in content for OnVisibleChanged.
					if (Visible)
						Text = value;
					else
						content = value;
				}
			}
		}

		#endregion

		#region Class ImageViewer

		/// <summary>
		/// Scrollable panel holding an auto-sized PictureBox, so images larger than the area can be
		/// scrolled.
		/// </summary>
		private sealed class ImageViewer : ScrollableControl
		{
			private PictureBox pictureBox;

			public ImageViewer()
			{
				this.Dock = DockStyle.Fill;
				this.AutoScroll = true;
				this.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(255)), ((System.Byte)(255)), ((System.Byte)(225)));

				this.pictureBox = new PictureBox();
				this.pictureBox.SizeMode = PictureBoxSizeMode.AutoSize; 
				this.Controls.Add(this.pictureBox);
			}

			public Image Value
			{
				set
				{
					// Scrolling is reset to the top-left before the picture is placed 20 pixels
					// in, and the 40-pixel margin leaves room past its right and bottom edges.
					this.AutoScrollPosition = new System.Drawing.Point(0, 0);
					this.AutoScrollMargin = new System.Drawing.Size(40, 40);

					this.pictureBox.Location = new System.Drawing.Point(20, 20);
					this.pictureBox.Size = value.Size;
					this.pictureBox.Image = value; 
				}
			}
		}

		#endregion

		#region Class ResourceListView

		/// <summary>
		/// Lists each entry of a ResourceSet with its name, a value summary and its type name, and
		/// offers copy, save and open actions.
		/// </summary>
		private class ResourceListView : ListView
		{
			#region Class ListViewItemComparer

			/// <summary>
			/// Orders rows by the text in one column using culture-sensitive string comparison;
			/// every row built by Value has three columns, so any clicked index can be looked up.
			/// </summary>
			private class ListViewItemComparer : IComparer
			{
				private int column;

				public ListViewItemComparer(int column)
				{
					this.column = column;
				}

				public int Compare(object x, object y)
				{
					string lhs = (x as ListViewItem).SubItems[this.column].Text;
					string rhs = (y as ListViewItem).SubItems[this.column].Text;

					return lhs.CompareTo(rhs);
				}
			}

			#endregion

			private ResourceSet resourceFile;
			/// <summary>
			/// The Save As entry; OnSelectedIndexChanged enables it only when exactly one savable
			/// entry is selected.
			/// </summary>
			private ICommandBarItem menuItem;

			/// <summary>
			/// Each new list view adds its own "ResourceViewer" context menu through the manager,
			/// with Ctrl+C bound to copy.
			/// </summary>
			public ResourceListView(ICommandBarManager commandBarManager)
			{
				this.Dock = DockStyle.Fill;

				// adjust list-view behavior
				View = View.Details;
				MultiSelect = true;
				AllowColumnReorder = true;
				FullRowSelect = true;
				HeaderStyle = ColumnHeaderStyle.Clickable;
				HideSelection = false;

				// initialize columns
				ColumnHeader columnHeader = new ColumnHeader();

				columnHeader.Text = "Name";
				columnHeader.Width = 240;

				Columns.Add(columnHeader);

				columnHeader = new ColumnHeader();

				columnHeader.Text = "Value";
				columnHeader.Width = 300;

				Columns.Add(columnHeader);

				columnHeader = new ColumnHeader();

				columnHeader.Text = "Type";
				columnHeader.Width = 500;

				Columns.Add(columnHeader);

				// initialize image-list
				SmallImageList = BrowserImages.CreateImageList();

				// initialize context-menu
				ICommandBar commandBarItems = commandBarManager.CommandBars.AddContextMenu("ResourceViewer");

				commandBarItems.Items.AddButton("&Copy", CommandBarImages.GetIcon4(), new EventHandler(this.OnCopyItem), Keys.Control | Keys.C);

				commandBarItems.Items.AddSeparator();

				menuItem = commandBarItems.Items.AddButton("Save &As...", CommandBarImages.GetIcon2(), new EventHandler(this.OnSaveItem));

				this.ContextMenu = (ContextMenu)commandBarItems;
			}

			/// <summary>
			/// Takes the text after the last forward slash, or after the last backslash only if
			/// there is no forward slash; "img/a\b.png" gives "a\b.png".
			/// </summary>
			private static string GetFileName(string path)
			{
				int index = path.LastIndexOf("/");

				if (index == -1)
					index = path.LastIndexOf("\\");

				if (index != -1)
					return path.Substring(index + 1);
				else
					return path;
			}

			/// <summary>
			/// Writes one line per selected row: the name, plus "=value" for string values, with
			/// newlines turned into a literal \n. Non-string values give the name alone. Passing
			/// true keeps the text on the clipboard after the application exits.
			/// </summary>
			private void OnCopyItem(object sender, EventArgs e)
			{
				using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture))
				{
					foreach (ListViewItem listViewItem in this.SelectedItems)
					{
						ItemResult resourceData = (ItemResult)listViewItem.Tag;

						if (resourceData != null)
						{
							writer.Write(listViewItem.Text);

							if (resourceData.Value is string)
							{
								string text = (string)resourceData.Value;
								text = text.Replace("\n", "\\n");
								writer.Write("=");
								writer.Write(text);
							}

							writer.WriteLine();
						}
					}

					try
					{
						Clipboard.SetDataObject(writer.ToString(), true);
					}
					catch (SystemException e2) // CRExcept, out of memory, no clipboard access
					{
						MessageBox.Show(null, e2.Message, StringTable.GetString("ApplicationName"), MessageBoxButtons.OK, MessageBoxIcon.Error);
					}
				}
			}

			/// <summary>
			/// Returns the text from the last dot on, dot included, or an empty string;
			/// "Images.logo.png" gives ".png".
			/// </summary>
			private static string GetDefaultExt(string filename)
			{
				string defaultExt = string.Empty;

				int extIndex = filename.LastIndexOf('.');

				if (extIndex != -1)
					defaultExt = filename.Substring(extIndex);

				return defaultExt;
			}

			private void OnSaveItem(object sender, EventArgs e)
			{
				if (SelectedItems.Count == 1)
				{
					ListViewItem listViewItem = SelectedItems[0];
					ItemResult resourceData = (ItemResult)listViewItem.Tag;

					if ((resourceData.Value != null) && IsSerializable(resourceData.Value))
					{
						SaveFileDialog saveFileDialog = new SaveFileDialog();

						saveFileDialog.Title = "Save As";

						// get a default extension from filename
						string defaultExt = GetDefaultExt(resourceData.Name);

						saveFileDialog.Filter = @"All files (*.*)|*.*";
						saveFileDialog.FileName = GetFileName(resourceData.Name);
						saveFileDialog.AddExtension = true;
						saveFileDialog.DefaultExt = defaultExt;
						
						if ((defaultExt != null) && (defaultExt.Length > 0))
						{
							// Puts a filter for the entry's own extension before the catch-all
							// one: ".png" becomes "Png files (*.png)|*.png".
							saveFileDialog.Filter = defaultExt.Substring(1, 1).ToUpper(CultureInfo.InvariantCulture) + defaultExt.Substring(2).ToLower(CultureInfo.InvariantCulture) + " files (*" + defaultExt + ")|*" + defaultExt + "|" + saveFileDialog.Filter;
						}

						// result stays None if showing the dialog fails, so nothing is written.
						DialogResult result = DialogResult.None;

						try
						{
							result = saveFileDialog.ShowDialog();
						}
						catch (ArgumentException e2)
						{
							MessageBox.Show(null, e2.Message, StringTable.GetString("ApplicationName"), MessageBoxButtons.OK, MessageBoxIcon.Error);
						}
						catch (InvalidOperationException e3)
						{
							// ShowDialog can fail with an invalid operation exception.
							MessageBox.Show(null, e3.Message, StringTable.GetString("ApplicationName"), MessageBoxButtons.OK, MessageBoxIcon.Error);
						}
						

						if (result == DialogResult.OK)
						{
							try
							{
								// OpenFile creates or overwrites the chosen file; the bytes come
								// from GetBytes, and IsSerializable has already limited the value
								// to a byte array or memory stream.
								using (Stream outStream = saveFileDialog.OpenFile())
								{
									byte[] content = GetBytes(resourceData.Value);
									outStream.Write(content, 0, content.Length);
								}
							}
							catch (UnauthorizedAccessException e2)
							{
								MessageBox.Show(null, e2.Message, StringTable.GetString("ApplicationName"), MessageBoxButtons.OK, MessageBoxIcon.Error);
							}
							catch (IOException e2)
							{
								MessageBox.Show(null, e2.Message, StringTable.GetString("ApplicationName"), MessageBoxButtons.OK, MessageBoxIcon.Error);
							}
						}
					}
				}
			}

			/// <summary>
			/// Matching on exact full type names means only MemoryStream and byte[] themselves
			/// qualify, the same test IsSerializable makes. A memory stream is rewound and read
			/// whole.
			/// </summary>
			private static byte[] GetBytes(object resourceData)
			{
				if (resourceData.GetType().FullName == "System.IO.MemoryStream")
				{
					MemoryStream inStream = (MemoryStream)resourceData;
					inStream.Position = 0;

					byte[] content = new byte[inStream.Length];
					inStream.Read(content, 0, content.Length);
					return content;
				}
				else if (resourceData.GetType().FullName == "System.Byte[]")
				{
					return (byte[])resourceData;
				}
				else
				{
					return null;
				}
			}

			private static bool IsSerializable(object resourceData)
			{
				return (resourceData.GetType().FullName == "System.IO.MemoryStream") || (resourceData.GetType().FullName == "System.Byte[]");
			}

			/// <summary>
			/// Shows up to the first eight bytes in lowercase hex, "... " if there are more, then
			/// the total length. Bytes 01 through 0A give "01 02 03 04 05 06 07 08 ... (10 bytes)";
			/// an empty array gives "(0 bytes)".
			/// </summary>
			private static string GetDescription(byte[] content)
			{
				string description;

				using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture))
				{
					int end = content.Length > 8 ? 8 : content.Length;

					for (int index = 0; index < end; ++index)
					{
						writer.Write(content[index].ToString("x2"));
						writer.Write(" ");
					}

					if (content.Length > 8)
						writer.Write("... ");

					writer.Write("(");
					writer.Write(content.Length.ToString(CultureInfo.InvariantCulture));
					writer.Write(" ");
					writer.Write("bytes");
					writer.Write(")");

					description = writer.ToString();
				}

				return description;
			}

			/// <summary>
			/// A new comparer for the clicked column is installed with ascending order, so clicking
			/// the same column again sorts ascending again rather than reversing.
			/// </summary>
			protected override void OnColumnClick(ColumnClickEventArgs e)
			{
				base.OnColumnClick(e);
				
				this.ListViewItemSorter = new ListViewItemComparer(e.Column);
				this.Sorting = SortOrder.Ascending;
			}

			/// <summary>
			/// Writes a single savable entry under its file name in the %TEMP% folder, overwriting
			/// any file of that name, then starts it through Process.Start.
			/// </summary>
			protected override void OnItemActivate(EventArgs e)
			{
				if (this.SelectedItems.Count == 1)
				{
					ListViewItem listViewItem = this.SelectedItems[0];
					
					ItemResult resourceData = (ItemResult)listViewItem.Tag;

					if ((resourceData.Value != null) && IsSerializable(resourceData.Value))
					{
						string path = Environment.ExpandEnvironmentVariables(System.IO.Path.Combine("%TEMP%", GetFileName(resourceData.Name)));

						try
						{
							using (Stream outStream = File.Create(path))
							{
								byte[] content = GetBytes(resourceData.Value);
								outStream.Write(content, 0, content.Length);
							}

							try
							{
								System.Diagnostics.Process.Start(path);
							}
							catch (System.ComponentModel.Win32Exception)
							{
								MessageBox.Show(null, string.Format(CultureInfo.InvariantCulture, "Failed to launch '{0}'.", path), StringTable.GetString("ApplicationName"), MessageBoxButtons.OK, MessageBoxIcon.Error);
							}
						}
						catch (Exception e2)
						{
							MessageBox.Show(null, e2.Message, StringTable.GetString("ApplicationName"), MessageBoxButtons.OK, MessageBoxIcon.Error);
						}
					}
				}
			}

			protected override void OnKeyDown(KeyEventArgs e)
			{
				// Space opens the selected entry the same way item activation does, and is marked
				// handled.
				if (e.KeyData == Keys.Space)
				{
					this.OnItemActivate(EventArgs.Empty);
					e.Handled = true;
				}

				base.OnKeyDown(e);
			}

			protected override void OnSelectedIndexChanged(EventArgs e)
			{
				// Disabled first, so any selection other than one savable entry leaves Save As
				// off.
				this.menuItem.Enabled = false;

				if (this.SelectedItems.Count == 1)
				{
					ListViewItem listViewItem = this.SelectedItems[0];

					ItemResult resourceData = (ItemResult)listViewItem.Tag;

					if ((resourceData.Value != null) && IsSerializable(resourceData.Value))
					{
						this.menuItem.Enabled = true;
					}
				}

				base.OnSelectedIndexChanged(e);
			}

			public ResourceSet Value
			{
				set
				{
					// Rebuilds all rows inside BeginUpdate and EndUpdate; sorting is switched off
					// first, so rows keep enumeration order until a column is clicked.
					resourceFile = value;

					BeginUpdate();
					Sorting = SortOrder.None;

					Items.Clear();

					IEnumerator iterator = value.GetEnumerator();

					while (iterator.MoveNext())
					{
						ItemResult dataItem = (ItemResult)iterator.Current;

						string name = dataItem.Name;
						object obj = dataItem.Value;

						ListViewItem listViewItem = new ListViewItem();

						listViewItem.Tag = dataItem;
						listViewItem.Text = name;

						// An entry that failed to load shows the exception message and the
						// exception's assembly-qualified type name.
						if (dataItem.GetException() != null)
						{
							listViewItem.SubItems.Add(dataItem.GetException().Message);
							listViewItem.SubItems.Add(dataItem.GetException().GetType().AssemblyQualifiedName);
							listViewItem.ImageIndex = 166;
						}
						else if (obj == null)
						{
							listViewItem.SubItems.Add("(null)");
							listViewItem.SubItems.Add("-");
							listViewItem.ImageIndex = 0;
						}
						else
						{
							switch (obj.GetType().FullName)
							{
								case "System.String":
									listViewItem.ImageIndex = 162;
									listViewItem.SubItems.Add(obj.ToString());
									break;

								case "System.IO.MemoryStream":
									{
										// Only a summary is taken here; GetBytes sets Position to
										// 0 before reading again for save or open.
										Stream stream = (Stream)obj;
										byte[] buffer = new byte[stream.Length];
										stream.Read(buffer, 0, buffer.Length);

										listViewItem.ImageIndex = 158;
										listViewItem.SubItems.Add(GetDescription(buffer));
									}
									break;

								case "System.Byte[]":
									listViewItem.ImageIndex = 158;
									listViewItem.SubItems.Add(GetDescription((byte[])obj));
									break;

								default:
									// Other types show their ToString text; a FormatException from
									// ToString leaves "-" as the value.
									try {
										listViewItem.ImageIndex = 159;
										string text = obj.ToString();
										listViewItem.SubItems.Add(text);
									}
									catch(FormatException) {
										listViewItem.ImageIndex = 166;
										listViewItem.SubItems.Add("-");
									}
									break;
							}

							listViewItem.SubItems.Add(obj.GetType().FullName);
						}

						Items.Add(listViewItem);
					}

					EndUpdate();

					// The first row is selected and focused, which also runs the Save As check in
					// OnSelectedIndexChanged.
					if (Items.Count > 0)
					{
						SelectedItems.Clear();
						Items[0].Selected = true;
						Items[0].Focused = true;
					}
				}
			}
		}

		#endregion
	}
}
