/*
 * Main window that hosts one content control docked left and a right-hand pane of stacked tool
 * windows separated by splitters. Windows are registered in a collection and shown or hidden
 * through each item's Visible flag. That flag calls back into the form, which inserts or removes a
 * frame in the pane and keeps frames in registration order. The pane expands or collapses with its
 * first or last frame. In the normal window state the form width grows or shrinks by the pane's
 * width, so the content keeps its size. Window geometry is written to the configuration on every
 * move or resize once ApplyConfiguration has attached one, and WM_COPYDATA text is forwarded to
 * registered message handlers.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Reflector.Common;
using Reflector.EventSupport;
using Reflector.Images;

namespace Reflector.Documentation
{
	internal class FrmMain : Form, IWindowManager
	{
		private MessageEventHandler messageReceived;
		private IConfiguration configuration;
		private WindowCollection windows;
		private Control commandBarManager;
		private Control content;
		private Splitter splitter;
		private Control pane;
		private ControlStatusBar statusBar;
		/// <summary>
		/// Lets OnSizeChanged leave the content width alone while the pane is mid-expand or
		/// mid-collapse.
		/// </summary>
		private PaneState paneState;

		public FrmMain()
		{
			this.Icon = new Icon(this.GetType().Assembly.GetManifestResourceStream("Reflector.Application.Application.ico"));
			try
			{
				// If the font cannot be created, the ArgumentException is swallowed and the
				// default font stays.
				this.Font = new Font("Tahoma", Control.DefaultFont.SizeInPoints);
			}
			catch (ArgumentException)
			{
			}
			this.windows = new WindowCollection(this);
			this.splitter = new Splitter();
			this.splitter.Dock = DockStyle.Left;
			this.splitter.BorderStyle = BorderStyle.None;
			this.splitter.Visible = false;
			this.pane = new Control();
			this.pane.TabStop = false;
			this.pane.Width = 610;
			this.pane.Dock = DockStyle.Fill;
			this.pane.Visible = false;
			this.paneState = PaneState.Collapsed;
			this.statusBar = new ControlStatusBar();
			this.MinimumSize = new Size(240, 300);
			this.Size = new Size(480, 600);
		}

		/// <summary>
		/// Places the new frame so that pane child order follows the windows' registration order.
		/// For example, with the pane holding only the frame of window 0, showing window 1 leaves
		/// position at 1. The splitter goes to index 1, position advances to 2, and the pane
		/// becomes [frame0, splitter, frame1]. Showing window 0 into [frame1] gives [frame0,
		/// splitter, frame1].
		/// </summary>
		private void ShowWindow(string identifier)
		{
			IWindow window = this.windows[identifier];
			try
			{
				this.SuspendLayout();
				// Defaults to appending; the loop moves it before the first frame whose window was
				// registered later.
				int position = this.pane.Controls.Count;
				int index = this.windows.IndexOf(window);
				for (int i = 0; i < this.pane.Controls.Count; i++)
				{
					WindowFrame frame = this.pane.Controls[i] as WindowFrame;
					if (frame != null && index < this.windows.IndexOf(frame.GetWindow()))
					{
						position = i;
						break;
					}
				}
				if (this.pane.Controls.Count > 0)
				{
					Splitter frameSplitter = new Splitter();
					frameSplitter.Dock = DockStyle.Bottom;
					this.pane.Controls.Add(frameSplitter);
					this.pane.Controls.SetChildIndex(frameSplitter, position);
					// When the splitter landed at the end, the frame must go after it rather than
					// before.
					if (position == this.pane.Controls.Count - 1)
					{
						position++;
					}
				}
				WindowFrame newFrame = new WindowFrame();
				newFrame.Dock = DockStyle.Fill;
				newFrame.Visible = true;
				newFrame.AddClosing(new CancelEventHandler(this.Frame_Closing));
				this.pane.Controls.Add(newFrame);
				this.pane.Controls.SetChildIndex(newFrame, position);
				newFrame.SetWindow(window);
				this.LayoutFrames();
			}
			finally
			{
				// Runs even if insertion throws, so the pane is shown and layout resumes.
				this.ExpandPane();
				this.ResumeLayout();
			}
		}

		/// <summary>
		/// Clears the stored configuration first. Setting Size and position below raises size and
		/// location events, and SaveConfiguration would otherwise write half-applied values back.
		/// </summary>
		public void ApplyConfiguration(IConfiguration configuration)
		{
			this.configuration = null;
			if (configuration.GetProperty("Maximized", "false") == "true")
			{
				this.WindowState = FormWindowState.Maximized;
			}
			else
			{
				this.WindowState = FormWindowState.Normal;
			}
			if (configuration.HasProperty("Width") && configuration.HasProperty("Height"))
			{
				this.Size = new Size(int.Parse(configuration.GetProperty("Width"), CultureInfo.InvariantCulture), int.Parse(configuration.GetProperty("Height"), CultureInfo.InvariantCulture));
			}
			if (configuration.HasProperty("X") && configuration.HasProperty("Y"))
			{
				Point location = new Point(int.Parse(configuration.GetProperty("X"), CultureInfo.InvariantCulture), int.Parse(configuration.GetProperty("Y"), CultureInfo.InvariantCulture));
				Rectangle workingArea = Screen.GetWorkingArea(location);
				// A saved position is used only if its top-left corner or the opposite corner lies
				// in the working area of its screen. Otherwise the system places the window and
				// maximisation is dropped.
				if (workingArea.Contains(location) || workingArea.Contains(location + this.Size))
				{
					this.StartPosition = FormStartPosition.Manual;
					this.DesktopLocation = location;
				}
				else
				{
					this.StartPosition = FormStartPosition.WindowsDefaultLocation;
					this.WindowState = FormWindowState.Normal;
				}
			}
			if (configuration.HasProperty("Pane"))
			{
				this.pane.Width = int.Parse(configuration.GetProperty("Pane"), CultureInfo.InvariantCulture);
				// The pane is never restored narrower than 300 pixels, matching ExpandPane.
				if (this.pane.Width < 300)
				{
					this.pane.Width = 300;
				}
			}
			this.configuration = configuration;
		}

		/// <summary>
		/// Saves nothing while minimized, because that state matches no case.
		/// </summary>
		private void SaveConfiguration()
		{
			if (this.configuration == null)
			{
				return;
			}
			switch (this.WindowState)
			{
				case FormWindowState.Normal:
					int width = this.Size.Width;
					int height = this.Size.Height;
					if (this.pane.Visible)
					{
						// The saved width excludes the pane and splitter because ExpandPane adds
						// them back when the pane next opens.
						width -= this.pane.Width + this.splitter.Width;
					}
					this.configuration.ClearProperty("Maximized");
					this.configuration.SetProperty("X", this.DesktopLocation.X.ToString(CultureInfo.InvariantCulture));
					this.configuration.SetProperty("Y", this.DesktopLocation.Y.ToString(CultureInfo.InvariantCulture));
					this.configuration.SetProperty("Width", width.ToString(CultureInfo.InvariantCulture));
					this.configuration.SetProperty("Height", height.ToString(CultureInfo.InvariantCulture));
					this.configuration.SetProperty("Pane", this.pane.Size.Width.ToString(CultureInfo.InvariantCulture));
					break;

				// When maximized, only the flag and pane width change, so the last normal bounds
				// survive for restoring.
				case FormWindowState.Maximized:
					this.configuration.SetProperty("Maximized", "true");
					this.configuration.SetProperty("Pane", this.pane.Size.Width.ToString(CultureInfo.InvariantCulture));
					break;
			}
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		public void AddMessageHandler(MessageEventHandler handler)
		{
			this.messageReceived += handler;
		}

		/// <summary>
		/// Must be called only for a visible window; frames whose window matches are given focus.
		/// </summary>
		private void FocusWindow(string identifier)
		{
			IWindow window = this.windows[identifier];
			if (!window.Visible)
			{
				throw new NotSupportedException();
			}
			foreach (Control control in this.pane.Controls)
			{
				WindowFrame frame = control as WindowFrame;
				if (frame != null && frame.GetWindow() == window)
				{
					frame.Focus();
				}
			}
		}

		private void HideWindow(string identifier)
		{
			// Moves focus to the main content and pumps messages before the frame is pulled out.
			this.Content.Focus();
			System.Windows.Forms.Application.DoEvents();
			IWindow window = this.windows[identifier];
			// WindowItem clears its flag before calling here, so a still-visible window means a
			// misuse.
			if (window.Visible)
			{
				throw new NotSupportedException();
			}
			try
			{
				this.SuspendLayout();
				for (int i = 0; i < this.pane.Controls.Count; i++)
				{
					WindowFrame frame = this.pane.Controls[i] as WindowFrame;
					if (frame != null && window == frame.GetWindow())
					{
						this.pane.Controls.RemoveAt(i);
						frame.Visible = false;
						frame.SetWindow(null);
						// After RemoveAt, index i holds the splitter that followed the frame. For
						// the last frame, the splitter before it is at the new end instead; a lone
						// frame has no splitter to remove.
						if (i < this.pane.Controls.Count)
						{
							Splitter frameSplitter = (Splitter)this.pane.Controls[i];
							this.pane.Controls.Remove(frameSplitter);
						}
						else if (i != 0 && i == this.pane.Controls.Count)
						{
							Splitter frameSplitter = (Splitter)this.pane.Controls[this.pane.Controls.Count - 1];
							this.pane.Controls.Remove(frameSplitter);
						}
						this.LayoutFrames();
					}
				}
			}
			finally
			{
				if (this.pane.Controls.Count == 0)
				{
					// The pane collapses when its last frame has gone.
					this.CollapsePane();
				}
				this.ResumeLayout();
			}
		}

		/// <summary>
		/// Escape hides whichever frame holds focus. If none does and the pane holds exactly one
		/// control, that one frame is hidden.
		/// </summary>
		private void CloseFocusedWindow()
		{
			for (int i = 0; i < this.pane.Controls.Count; i++)
			{
				WindowFrame frame = this.pane.Controls[i] as WindowFrame;
				if (frame != null && frame.ContainsFocus)
				{
					frame.GetWindow().Visible = false;
					return;
				}
			}
			if (this.pane.Controls.Count == 1)
			{
				WindowFrame frame = this.pane.Controls[0] as WindowFrame;
				frame.GetWindow().Visible = false;
			}
		}

		private void Frame_Closing(object sender, CancelEventArgs e)
		{
			WindowFrame frame = (WindowFrame)sender;
			frame.GetWindow().Visible = false;
		}

		private void ExpandPane()
		{
			if (!this.pane.Visible)
			{
				// Transitioning makes the Width change below skip resizing the content. The
				// explicit OnSizeChanged at the end then sizes it with the final state.
				this.paneState = PaneState.Transitioning;
				if (this.WindowState == FormWindowState.Normal)
				{
					if (this.pane.Width < 300)
					{
						this.pane.Width = 300;
					}
					// In the normal state the form grows by pane plus splitter so the content
					// keeps its width; when maximized the content shrinks instead.
					this.Width += this.pane.Width + this.splitter.Width;
				}
				this.pane.Visible = true;
				this.splitter.Visible = true;
				this.paneState = PaneState.Expanded;
				this.OnSizeChanged(EventArgs.Empty);
			}
		}

		private void CollapsePane()
		{
			if (this.pane.Visible)
			{
				this.paneState = PaneState.Transitioning;
				this.pane.Visible = false;
				this.splitter.Visible = false;
				if (this.WindowState == FormWindowState.Normal)
				{
					this.Width -= this.pane.Width + this.splitter.Width;
				}
				this.paneState = PaneState.Collapsed;
				this.OnSizeChanged(EventArgs.Empty);
			}
		}

		/// <summary>
		/// The first child fills and the rest dock to the bottom. Frames share the height left
		/// after the splitters evenly. For example, a 600-pixel pane with two frames and one
		/// 3-pixel splitter gives each frame (600 - 3) / 2 = 298. Frames get TabIndex 1, 2 and so
		/// on in child order.
		/// </summary>
		private void LayoutFrames()
		{
			int height = this.pane.Height;
			int frameCount = 0;
			for (int i = 0; i < this.pane.Controls.Count; i++)
			{
				Control control = this.pane.Controls[i];
				control.Dock = (i == 0) ? DockStyle.Fill : DockStyle.Bottom;
				if (control is WindowFrame)
				{
					frameCount++;
					control.TabIndex = frameCount;
				}
				else
				{
					height -= control.Height;
				}
			}
			if (frameCount != 0)
			{
				int frameHeight = height / frameCount;
				for (int i = 0; i < this.pane.Controls.Count; i++)
				{
					WindowFrame frame = this.pane.Controls[i] as WindowFrame;
					if (frame != null)
					{
						frame.Height = frameHeight;
					}
				}
			}
		}

		/// <summary>
		/// Docking is applied from the end of the collection backwards. The command bar manager and
		/// status bar claim space first, then the content, the splitter and finally the pane.
		/// </summary>
		private void UpdateControls()
		{
			this.Controls.Clear();
			this.Controls.Add(this.pane);
			this.Controls.Add(this.splitter);
			this.Controls.Add(this.content);
			this.Controls.Add(this.statusBar);
			this.Controls.Add(this.commandBarManager);
		}

		protected virtual void OnMessageReceived(MessageEventArgs e)
		{
			if (this.messageReceived != null)
			{
				this.messageReceived(this, e);
			}
		}

		protected override void OnLocationChanged(EventArgs e)
		{
			this.SaveConfiguration();
			base.OnLocationChanged(e);
		}

		protected override void OnSizeChanged(EventArgs e)
		{
			base.OnSizeChanged(e);
			if (this.WindowState != FormWindowState.Minimized)
			{
				if (this.content != null)
				{
					if (this.paneState == PaneState.Expanded)
					{
						// While expanded, the content takes what the pane and splitter leave. For
						// example, a 900-pixel client area with a 300-pixel pane and 3-pixel
						// splitter gives 597.
						this.content.Width = this.ClientSize.Width - this.splitter.Width - this.pane.Width;
					}
					else if (this.paneState == PaneState.Collapsed)
					{
						this.content.Width = this.ClientSize.Width;
					}
				}
				this.SaveConfiguration();
			}
			// Frames are relaid out even when minimized or before a configuration exists.
			this.LayoutFrames();
		}

		/// <summary>
		/// Clicks the first command bar button bound to the given key combination, if any.
		/// </summary>
		private void PerformClick(Keys keyBinding)
		{
			ICommandBarManager manager = this.commandBarManager as ICommandBarManager;
			if (manager != null)
			{
				foreach (ICommandBar commandBar in manager.CommandBars)
				{
					foreach (ICommandBarItem item in commandBar.Items)
					{
						ICommandBarButton button = item as ICommandBarButton;
						if (button != null && button.KeyBinding == keyBinding)
						{
							button.PerformClick();
							return;
						}
					}
				}
			}
		}

		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			// The command bar manager sees only keys the form itself did not consume.
			return base.ProcessCmdKey(ref msg, keyData) || (this.commandBarManager != null && this.commandBarManager.PreProcessMessage(ref msg));
		}

		protected override bool ProcessDialogKey(Keys keyData)
		{
			if (keyData == Keys.Escape)
			{
				this.CloseFocusedWindow();
				return true;
			}
			return base.ProcessDialogKey(keyData);
		}

		public void ShowMessage(string message)
		{
			MessageBox.Show(this, message, StringTable.GetString("ApplicationName"));
		}

		protected override void WndProc(ref Message message)
		{
			switch (message.Msg)
			{
				case 0x18: // WM_SHOWWINDOW
					if (message.WParam.ToInt32() == 0)
					{
						// Hiding raises VisibleChanged directly and skips base processing.
						this.OnVisibleChanged(EventArgs.Empty);
						return;
					}
					break;

				case 0x4A: // WM_COPYDATA
					CopyDataStruct data = (CopyDataStruct)message.GetLParam(typeof(CopyDataStruct));
					// DataSize counts bytes and the text is read as two-byte characters. For
					// example, 10 bytes gives 5 characters; an odd trailing byte is dropped.
					char[] characters = new char[data.DataSize / 2];
					Marshal.Copy(data.DataPointer, characters, 0, characters.Length);
					MessageEventArgs messageEventArgs = new MessageEventArgs(new string(characters));
					this.OnMessageReceived(messageEventArgs);
					// The reply to the sender is 1 when a handler marked the message handled, else
					// 0.
					message.Result = messageEventArgs.IsHandled() ? (IntPtr)1 : IntPtr.Zero;
					return;

				case 0x210: // WM_PARENTNOTIFY
					int parameter = (int)message.WParam;
					if ((parameter & 0xFFFF) == 0x20B) // WM_XBUTTONDOWN
					{
						// The high word identifies the extra mouse button. Button 1 maps to
						// Alt+Left and button 2 to Alt+Right, as for keyboard back and forward
						// bindings.
						switch (parameter >> 16)
						{
							case 1:
								this.PerformClick(Keys.Alt | Keys.Left);
								break;

							case 2:
								this.PerformClick(Keys.Alt | Keys.Right);
								break;
						}
					}
					break;
			}
			base.WndProc(ref message);
		}

		public Control CommandBarManager
		{
			get
			{
				return this.commandBarManager;
			}
			set
			{
				this.commandBarManager = value;
				this.UpdateControls();
			}
		}

		public Control Content
		{
			get
			{
				return this.content;
			}
			set
			{
				this.content = value;
				// The content is docked left and sized explicitly by OnSizeChanged rather than
				// filling.
				this.content.Dock = DockStyle.Left;
				this.OnSizeChanged(EventArgs.Empty);
				this.UpdateControls();
			}
		}

		public IStatusBar StatusBar
		{
			get
			{
				return this.statusBar;
			}
		}

		public IWindowCollection Windows
		{
			get
			{
				return this.windows;
			}
		}

		event EventHandler IWindowManager.Closed
		{
			add
			{
				this.Closed += value;
			}
			remove
			{
				this.Closed -= value;
			}
		}

		event EventHandler IWindowManager.Load
		{
			add
			{
				this.Load += value;
			}
			remove
			{
				this.Load -= value;
			}
		}

		void IWindowManager.Activate()
		{
			this.Activate();
		}

		void IWindowManager.Close()
		{
			this.Close();
		}

		bool IWindowManager.Visible
		{
			get
			{
				return this.Visible;
			}
			set
			{
				this.Visible = value;
			}
		}

		/// <summary>
		/// Registration order here decides the top-to-bottom order of frames in the pane. The
		/// indexer returns the first item with a matching identifier, or null.
		/// </summary>
		private class WindowCollection : IWindowFactory, IWindowCollection, ICollection, IEnumerable
		{
			private FrmMain owner;
			private ArrayList items = new ArrayList();

			public WindowCollection(FrmMain owner)
			{
				this.owner = owner;
			}

			public IWindow Add(string identifier, Control content, string caption)
			{
				return this.Add(identifier, content, caption, true);
			}

			public IWindow Add(string identifier, Control content, string caption, bool closable)
			{
				return this.Add(identifier, content, caption, closable, null);
			}

			public IWindow Add(string identifier, Control content, string caption, bool closable, ICloseable closeable)
			{
				WindowItem window = new WindowItem(this.owner, identifier, content, caption, closable, closeable);
				this.items.Add(window);
				return window;
			}

			public void CopyTo(Array array, int index)
			{
				this.items.CopyTo(array, index);
			}

			public IEnumerator GetEnumerator()
			{
				return this.items.GetEnumerator();
			}

			public int IndexOf(IWindow window)
			{
				return this.items.IndexOf(window);
			}

			public void Remove(string identifier)
			{
				// Iterates backwards so RemoveAt does not skip items. It removes every item with
				// the identifier, hiding each visible one first so its frame leaves the pane.
				for (int i = this.items.Count - 1; i >= 0; i--)
				{
					WindowItem window = (WindowItem)this.items[i];
					if (identifier == window.Identifier)
					{
						if (window.Visible)
						{
							window.Visible = false;
						}
						this.items.RemoveAt(i);
					}
				}
			}

			public int Count
			{
				get
				{
					return this.items.Count;
				}
			}

			public bool IsSynchronized
			{
				get
				{
					return this.items.IsSynchronized;
				}
			}

			public IWindow this[string identifier]
			{
				get
				{
					for (int i = 0; i < this.items.Count; i++)
					{
						WindowItem window = (WindowItem)this.items[i];
						if (identifier == window.Identifier)
						{
							return window;
						}
					}
					return null;
				}
			}

			public object SyncRoot
			{
				get
				{
					return this.items.SyncRoot;
				}
			}
		}

		private class WindowItem : ICloseableWindow, ICloseable, IWindow
		{
			private FrmMain owner;
			private string identifier;
			private Control content;
			private string caption;
			private bool visible;
			private bool closable;
			private ICloseable closeable;

			public event EventHandler Closed;

			/// <summary>
			/// When an ICloseable is supplied, its Closed event is relayed as this item's Closed.
			/// </summary>
			public WindowItem(FrmMain owner, string identifier, Control content, string caption, bool closable, ICloseable closeable)
			{
				this.owner = owner;
				this.identifier = identifier;
				this.content = content;
				this.caption = caption;
				this.visible = false;
				this.closable = closable;
				this.closeable = closeable;
				if (this.closeable != null)
				{
					this.closeable.Closed += new EventHandler(this.Closeable_Closed);
				}
			}

			public void Focus()
			{
				this.owner.FocusWindow(this.identifier);
			}

			public bool CanClose()
			{
				return this.closable;
			}

			protected virtual void OnClosed()
			{
				EventHelper.Raise(this, this.Closed);
			}

			private void Closeable_Closed(object sender, EventArgs e)
			{
				this.OnClosed();
			}

			public string Caption
			{
				get
				{
					return this.caption;
				}
			}

			public Control Content
			{
				get
				{
					return this.content;
				}
			}

			public string Identifier
			{
				get
				{
					return this.identifier;
				}
			}

			public bool Visible
			{
				get
				{
					return this.visible;
				}
				set
				{
					// The flag is updated before calling the owner because ShowWindow and
					// HideWindow check it. Setting the current value again does nothing.
					if (value != this.visible)
					{
						this.visible = value;
						if (value)
						{
							this.owner.ShowWindow(this.identifier);
							return;
						}
						this.owner.HideWindow(this.identifier);
					}
				}
			}
		}

		/// <summary>
		/// Field order mirrors the COPYDATASTRUCT block that WM_COPYDATA points to through LParam.
		/// </summary>
		private struct CopyDataStruct : IDisposable
		{
			public IntPtr DataId;
			public int DataSize;
			public IntPtr DataPointer;

			public void Dispose()
			{
				this.DataId = IntPtr.Zero;
				this.DataSize = 0;
				this.DataPointer = IntPtr.Zero;
			}
		}

		private enum PaneState
		{
			Expanded = 0,
			Collapsed = 1,
			Transitioning = 2
		}
	}
}
