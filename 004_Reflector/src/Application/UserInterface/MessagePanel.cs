/*
 * A WinForms user control that centres an optional image beside a message label, with an optional
 * link label below the text. Each appearance setter, and each layout pass of the panel itself,
 * recomputes positions through CalculateMessageLayout. That method reads the current sizes of the
 * child controls and writes new locations back to them. Clicking the link raises ActionClicked
 * with the panel as sender. InitializeComponent must run before the first layout calculation,
 * because the calculation reads the child controls that it creates.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Reflector.Application.UserInterface
{
    public class MessagePanel : UserControl
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label mMessageTextLabel;
        private System.Windows.Forms.LinkLabel mActionLabel;
        private System.Windows.Forms.PictureBox mPictureBox;

        public MessagePanel()
        {
            InitializeComponent();

            // Re-centres the children from the sizes just set up, replacing the fixed coordinates
            // assigned in InitializeComponent.
            CalculateMessageLayout();
        }

        /// <summary>   
        /// Clean up any resources being used.   
        /// </summary>   
        protected override void Dispose(bool disposing)
        {
            // base.Dispose disposes the child controls in Controls, so only the components
            // container is handled here.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>   
        /// Required method for Designer support - do not modify   
        /// the contents of this method with the code editor.   
        /// </summary>   
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MessagePanel));
            this.mMessageTextLabel = new System.Windows.Forms.Label();
            this.mActionLabel = new System.Windows.Forms.LinkLabel();
            this.mPictureBox = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.mPictureBox)).BeginInit();
            this.SuspendLayout();
            // mMessageTextLabel
            this.mMessageTextLabel.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.mMessageTextLabel.Location = new System.Drawing.Point(109, 80);
            this.mMessageTextLabel.Margin = new System.Windows.Forms.Padding(16, 0, 16, 0);
            this.mMessageTextLabel.Name = "m_MessageTextLabel";
            this.mMessageTextLabel.Padding = new System.Windows.Forms.Padding(16, 0, 16, 0);
            this.mMessageTextLabel.Size = new System.Drawing.Size(435, 52);
            this.mMessageTextLabel.TabIndex = 0;
            this.mMessageTextLabel.Text = "I wonder what happens if I enter an absolutely massive amount of text that will " +
                "clearly overrun the panel?";
            this.mMessageTextLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // mActionLabel
            this.mActionLabel.AutoSize = true;
            this.mActionLabel.LinkColor = System.Drawing.SystemColors.HotTrack;
            this.mActionLabel.Location = new System.Drawing.Point(142, 149);
            this.mActionLabel.Name = "m_ActionLabel";
            this.mActionLabel.Size = new System.Drawing.Size(0, 13);
            this.mActionLabel.TabIndex = 1;
            this.mActionLabel.Visible = false;
            this.mActionLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.ActionLabelClicked);
            // mPictureBox
            this.mPictureBox.Image = ((System.Drawing.Image)(resources.GetObject("m_PictureBox.Image")));
            this.mPictureBox.Location = new System.Drawing.Point(56, 80);
            this.mPictureBox.Name = "m_PictureBox";
            this.mPictureBox.Size = new System.Drawing.Size(48, 48);
            this.mPictureBox.TabIndex = 2;
            this.mPictureBox.TabStop = false;
            // MessagePanel
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.Controls.Add(this.mPictureBox);
            this.Controls.Add(this.mActionLabel);
            this.Controls.Add(this.mMessageTextLabel);
            this.Name = "MessagePanel";
            this.Size = new System.Drawing.Size(561, 283);
            this.Layout += new System.Windows.Forms.LayoutEventHandler(this.LayoutChanged);
            ((System.ComponentModel.ISupportInitialize)(this.mPictureBox)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// A message has been clicked on, so raise the event.
        /// </summary>
        private void ActionLabelClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // The event is null when no handler is attached, so raising it without this check
            // would throw.
            if (ActionClicked != null)
            {
                ActionClicked(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Recalculate the message layout.
        /// </summary>
        private void CalculateMessageLayout()
        {
            Rectangle bounds = this.ClientRectangle;
            Rectangle imageBounds = mPictureBox.Bounds;
            Rectangle textBounds = mMessageTextLabel.Bounds;
            // A hidden link adds no width or height, so the text is centred on its own.
            Rectangle actionTextBounds = mActionLabel.Visible ? mActionLabel.Bounds : new Rectangle(0,0,0,0);

            // With no image, a 1x1 box keeps a minimal slot in the sums. Otherwise the box takes
            // the image's own size, which replaces the 48x48 set in InitializeComponent.
            if (mPictureBox.Image == null)
            {
                imageBounds.Size = new Size(1, 1);
            }
            else
            {
                imageBounds.Size = mPictureBox.Image.Size;
            }

            // Example with the initial sizes, a 48x48 image and no link: totalWidth = 48 +
            // max(435, 0) = 483, and totalHeight = max(48, 52 + 0) = 52.
            int totalWidth = imageBounds.Width + Math.Max(textBounds.Width, actionTextBounds.Width);
            int totalHeight = Math.Max(imageBounds.Height, textBounds.Height + actionTextBounds.Height);

            // For the 561x283 client area, integer division gives startx = 0 + 280 - 241 = 39 and
            // y = 0 + 141 = 141. The block is centred horizontally, and y is the vertical midline.
            int startx = bounds.X + bounds.Width / 2 - totalWidth / 2;
            int y = bounds.Y + bounds.Height / 2;

            // In the example, the image top sits on the midline minus half its height (117). The
            // text starts at the block top (115), and the link sits directly under the text (167).
            imageBounds.Location = new Point(startx, y - imageBounds.Height / 2);
            textBounds.Location = new Point(startx + imageBounds.Width, y - totalHeight / 2);
            actionTextBounds.Location = new Point(startx + imageBounds.Width, y - totalHeight / 2 + textBounds.Height);

            // Only the picture box is resized; both labels keep their own size and are only moved.
            mPictureBox.Bounds = imageBounds;
            mMessageTextLabel.Location = textBounds.Location;
            mActionLabel.Location = actionTextBounds.Location;
        }

        /// <summary>
        /// Event that occurs when the layout is changed.
        /// </summary>
        private void LayoutChanged(object sender, LayoutEventArgs e)
        {
            // Layout events raised for child controls are ignored; only passes that affect the
            // panel itself recompute positions.
            if (e.AffectedControl == this)
            {
                CalculateMessageLayout();
            }
        }

        #region Properties

        /// <summary>
        /// Event fired when the text is clicked on.
        /// </summary>
        [Category("Action"), Description("Event fired when the user clicks on the action link."), Browsable(true), EditorBrowsable(EditorBrowsableState.Always)]
        public event EventHandler ActionClicked;

        /// <summary>
        /// The action text on this message - if there is no text, this message has no action.
        /// </summary>
        [Category("Appearance"), Description("The text to display in the action link for this panel, or an empty string if this panel should have no action."), Browsable(true), EditorBrowsable(EditorBrowsableState.Always)]
        public string ActionText
        {
            get { return mActionLabel.Text; }
            // Null or empty text hides the link, which then drops out of the size sums in the
            // layout calculation.
            set
            {
                mActionLabel.Text = value;
                mActionLabel.Visible = !string.IsNullOrEmpty(value);
                CalculateMessageLayout();
            }
        }

        /// <summary>
        /// The font with which the message text should appear.
        /// </summary>
        [Category("Appearance"), Description("Font in which message should appear."), Browsable(true), EditorBrowsable(EditorBrowsableState.Always)]
        public Font MessageFont
        {
            get { return mMessageTextLabel.Font; }
            // With auto-size on, a new font can change the label's size, so positions are
            // recomputed.
            set
            {
                mMessageTextLabel.Font = value;
                CalculateMessageLayout();
            }
        }

        /// <summary>
        /// The image to appear on the message.
        /// </summary>
        [Category("Appearance"), Description("Image to display with message - set to null for no image."), Browsable(true), EditorBrowsable(EditorBrowsableState.Always)]
        public Image MessageImage
        {
            get { return mPictureBox.Image; }
            // Null is accepted; the layout then reserves only a 1x1 slot for the image.
            set
            {
                mPictureBox.Image = value;
                CalculateMessageLayout();
            }
        }

        /// <summary>
        /// The message text to be displayed.
        /// </summary>
        [Category("Appearance"), Description("Message text to display in panel - set to null, or empty string, for no text."), Browsable(true), EditorBrowsable(EditorBrowsableState.Always)]
        public string MessageText
        {
            get { return mMessageTextLabel.Text; }
            set
            {
                mMessageTextLabel.Text = value;
                CalculateMessageLayout();
            }
        }

        /// <summary>
        /// The automatic text resizing mode of the message label.
        /// </summary>
        [Category("Appearance"), Description("Auto-size mode for text."), Browsable(true), EditorBrowsable(EditorBrowsableState.Always)]
        public bool TextAutoSizeMode
        {
            get { return mMessageTextLabel.AutoSize; }
            // When this is true, the label sizes itself to its text, and that size feeds the
            // centring sums.
            set
            {
                mMessageTextLabel.AutoSize = value;
                CalculateMessageLayout();
            }
        }

        /// <summary>
        /// The horizontal text label alignment.
        /// </summary>
        [Category("Appearance"), Description("Horizontal alignment of text."), Browsable(true), EditorBrowsable(EditorBrowsableState.Always)]
        public ContentAlignment TextHAlign
        {
            get { return mMessageTextLabel.TextAlign; }
            set
            {
                mMessageTextLabel.TextAlign = value;
                CalculateMessageLayout();
            }
        }

        /// <summary>
        /// The width of the text label in this message.
        /// </summary>
        [Category("Appearance"), Description("Width of text label - depending on auto-size mode this can be ignored."), Browsable(true), EditorBrowsable(EditorBrowsableState.Always)]
        public int TextLabelWidth
        {
            get { return mMessageTextLabel.Width; }
            set
            {
                mMessageTextLabel.Width = value;
                CalculateMessageLayout();
            }
        }

        #endregion
    }
}
