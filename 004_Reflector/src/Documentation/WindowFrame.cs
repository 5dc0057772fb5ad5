/*
 * Frames one IWindow's content under a caption bar that has a text label and a close button.
 * SetWindow detaches the Closed handler from the previous closable window, takes the new window's
 * caption and content, and rebuilds the child controls. A click on the close button and the
 * window's Closed event both go through Close to OnClosing, which calls the handlers registered
 * with AddClosing. Entering and leaving the frame switch the caption between the active and
 * inactive system colours. CloseButton paints its own cross and hover outline and tracks press and
 * hover state.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

using Reflector.Images;

namespace Reflector.Documentation
{
	internal class WindowFrame : Control
	{
		/// <summary>
		/// closing gathers the AddClosing handlers, and content is the hosted control, null when
		/// the window has none.
		/// </summary>
		CancelEventHandler closing;
		Label label1;
		Control content;

        public WindowFrame()
        {
            TabStop = false;
            this.content = null;
            // The one-pixel label docked at the top draws a line between the caption and the
            // content.
            label1 = new Label();
            label1.Height = 1;
            label1.Dock = DockStyle.Top;
            Titlebar = new CaptionBar();
            Titlebar.Dock = DockStyle.Top;
            Titlebar.ForeColor = SystemColors.InactiveCaptionText;
            Titlebar.BackColor = SystemColors.InactiveCaption;
        }

		public void															Close()
		{
			this.OnClosing(new CancelEventArgs());
		}

		/// <summary>
		/// Synchronized holds a lock on the instance while the handler is added.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public void															AddClosing(CancelEventHandler value)
		{
			this.closing += value;
		}

		public IWindow														GetWindow()
		{
			return this.windowObject;
		}

		public void															SetWindow(IWindow value)
		{
			// Detaching first means a replaced window's Closed event no longer closes this frame.
			if (this.windowObject != null)
			{
				ICloseableWindow closeable;
				closeable = this.GetWindow() as ICloseableWindow;
				if (closeable != null)
				{
					closeable.Closed -= new EventHandler(UpdateTitlebar);
				}
			}

            this.windowObject = value;
			// Caption and content are reset before the new window is read, so a null value leaves
			// an empty caption and no content.
			this.Titlebar.Text = string.Empty;
			this.content = null;

			if (this.windowObject != null)
			{
				this.Titlebar.Text = this.windowObject.Caption;
				ICloseableWindow closeable;
				closeable = this.windowObject as ICloseableWindow;
				// The caption bar, with its close button, is hidden only when the window is
				// closable and CanClose returns false.
				this.Titlebar.Visible = closeable == null || closeable.CanClose();
				if (closeable != null)
				{
					closeable.Closed += new EventHandler(UpdateTitlebar);
				}
				if (this.windowObject.Content != null)
				{
					this.content = this.windowObject.Content;
				}
			}
			this.Populate();
		}

		/// <summary>
		/// Runs when a closable window raises Closed and passes it through Close to the closing
		/// handlers.
		/// </summary>
		private void														UpdateTitlebar(object sender, EventArgs e)
		{
			this.Close();
		}

		protected virtual void												OnClosing(CancelEventArgs e)
		{
			if (closing != null)
			{
				closing(this, e);
			}
		}

		protected override void												OnEnter(EventArgs e)
		{
			base.OnEnter(e);
			this.Titlebar.ForeColor = SystemColors.ActiveCaptionText;
			this.Titlebar.BackColor = SystemColors.ActiveCaption;
			this.Titlebar.Invalidate();
		}

		protected override void												OnLeave(EventArgs e)
		{
			base.OnLeave(e);
			this.Titlebar.ForeColor = SystemColors.InactiveCaptionText;
			this.Titlebar.BackColor = SystemColors.InactiveCaption;
			this.Titlebar.Invalidate();
		}

		private void														Populate()
		{
			// Docking is applied from the last child to the first, so this order puts the caption
			// at the top, the one-pixel label under it and the content in the rest.
			this.Controls.Clear();
			if (this.content != null)
			{
				// Content with no dock is made to fill the frame; any dock it already has is kept.
				if (this.content.Dock == DockStyle.None)
				{
					this.content.Dock = DockStyle.Fill;
				}
                this.Controls.AddRange(new Control[] { this.content, label1, this.Titlebar });
				return;
			}
            this.Controls.AddRange(new Control[] { label1, this.Titlebar });
		}

		private CaptionBar													Titlebar;
		private IWindow														windowObject;

		/// <summary>
		/// The caption strip starts at the tool-window caption height and afterwards follows its
		/// font.
		/// </summary>
		internal class CaptionBar : Control
		{
			Label label;
			CloseButton closeButton;

			public CaptionBar()
			{
				TabStop = false;

				this.label = new Label();
				this.label.FlatStyle = FlatStyle.System;
				this.Controls.Add(this.label);

				this.closeButton = new CloseButton();
				this.closeButton.Click += new EventHandler(closeButton_Click);
				this.Controls.Add(this.closeButton);

				this.Height =  SystemInformation.ToolWindowCaptionHeight;
			}

			void closeButton_Click(object sender, EventArgs e)
			{
				// The parent is cast to WindowFrame; with no parent the click does nothing.
				if (this.Parent != null) ((WindowFrame)this.Parent).Close();
			}

			void LayOut()
			{
				// close button
				int buttonHeight = (int)(this.Height * 0.7f);
				// The button is 70% of the bar height and centred in the leftover margin: a height
				// of 18 gives a 12-pixel button with margin 3, placed 15 pixels from the right
				// edge.
				int buttonMargin = (this.Height - buttonHeight) / 2;
				this.closeButton.Left = this.Width - buttonHeight - buttonMargin;
				this.closeButton.Top = this.Height - buttonHeight - buttonMargin;
				this.closeButton.Width = buttonHeight;
				this.closeButton.Height = buttonHeight;

				// label
				this.label.Top = (this.Height - this.label.Font.Height) / 2;
				// The label is centred vertically and indented by 80% of that gap; a negative
				// indent, when the font is taller than the bar, becomes 2.
				this.label.Left = (int)((this.Height - this.label.Font.Height) * 0.8);
				this.label.Size = new System.Drawing.Size(this.label.PreferredWidth, this.label.PreferredHeight);
				if (this.label.Left < 0)
				{
					this.label.Left = 2;
				}
			}

			protected override void OnBackColorChanged(EventArgs e)
			{
				this.label.BackColor = this.BackColor;
				this.closeButton.BackColor = this.BackColor;

				base.OnBackColorChanged(e);
			}

			protected override void OnFontChanged(EventArgs e)
			{
				// Height follows the font: a 13-pixel font gives 16 (13 × 1.28572 = 16.7,
				// truncated).
				this.Height =  (int)(this.Font.Height * 1.28572f);
				this.LayOut();
				base.OnFontChanged(e);
			}

			protected override void OnForeColorChanged(EventArgs e)
			{
				this.label.ForeColor = this.ForeColor;
				this.closeButton.ForeColor = this.ForeColor;
				base.OnForeColorChanged(e);
			}

			protected override void OnMouseDown(MouseEventArgs e)
			{
				base.OnMouseDown(e);

				if (this.Parent != null) this.Parent.Focus();
			}

			protected override void OnSizeChanged(EventArgs e)
			{
				this.LayOut();
				base.OnSizeChanged(e);
			}

			protected override void OnTextChanged(EventArgs e)
			{
				// The label is sized to its preferred width, so a text change needs a new layout.
				this.label.Text = this.Text;
				this.LayOut();
				base.OnTextChanged(e);
			}
		}

		/// <summary>
		/// A close glyph that is not selectable: mouseDown tracks the left button, mouseOver tracks
		/// hovering, and each change repaints.
		/// </summary>
		private class CloseButton : Control
		{
			bool mouseOver;
			bool mouseDown;

			public CloseButton()
			{
				TabStop = false;
				this.SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
				this.SetStyle(ControlStyles.StandardDoubleClick, false);
				this.SetStyle(ControlStyles.Selectable, false);
			}

			protected override void OnMouseDown(MouseEventArgs e)
			{
				if (e.Button == MouseButtons.Left)
				{
					this.mouseDown = true;
					this.Invalidate();
				}
				base.OnMouseDown(e);
			}

			protected override void OnMouseEnter(EventArgs e)
			{
				this.mouseOver = true;
				this.Invalidate();
				base.OnMouseEnter(e);
			}

			protected override void OnMouseLeave(EventArgs e)
			{
				this.mouseOver = false;
				this.Invalidate();
				base.OnMouseLeave(e);
			}

			protected override void OnMouseMove(MouseEventArgs e)
			{
				// Each move recomputes hovering from the pointer position and repaints only when
				// it changes.
				bool over = this.ClientRectangle.Contains(new Point(e.X, e.Y));
				if (over != this.mouseOver)
				{
					this.mouseOver = over;
					this.Invalidate();
				}
				base.OnMouseMove(e);
			}

			protected override void OnMouseUp(MouseEventArgs e)
			{
				if (e.Button == MouseButtons.Left)
				{
					this.mouseDown = false;
					this.Invalidate();
				}

				base.OnMouseUp(e);
			}

			protected override void OnPaint(PaintEventArgs pe)
			{
				base.OnPaint(pe);

				Color color = this.ForeColor;
				// The cross is drawn in full ForeColor only while pressed, otherwise at alpha 128.
				if (!this.mouseDown)
				{
					color = Color.FromArgb(128, color);
				}
				Pen pen = new Pen(color, 1);
				// The cross fits a square of half the height, inset by the leftover gap: a height
				// of 12 gives size 6 and gap 3.
				int size = (int) (Height * 0.5);
				int arc = (Height - size) / 2;
				int left = Width - size - arc;
				int top = Height - size - arc;
				int right = left + size - 1;
				int bottom = top + size - 1;
				pe.Graphics.DrawLine(pen, new Point(left, top), new Point(bottom, right));
				pe.Graphics.DrawLine(pen, new Point(bottom, left), new Point(top, right));

				// The hover outline around the client area is drawn only while the button is
				// enabled.
				if (this.Enabled && this.mouseOver)
				{
					Rectangle rect = this.ClientRectangle;
					rect = new Rectangle(rect.Left, this.ClientRectangle.Top, this.ClientRectangle.Right - 1, this.ClientRectangle.Bottom - 1);
					pe.Graphics.DrawRectangle(pen, rect);
				}
			}
		}
	}
}
