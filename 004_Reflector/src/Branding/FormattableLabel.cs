/*
 * Renders text containing simple markup inside a transparent rich text box. The Text setter stores
 * the raw string and calls UpdateText, which strips tags of the form <name>...</name> and <br>,
 * writes the remaining plain text into the box, and records each tagged span as a FormatRange.
 * Each range is then selected in turn and given the font, style, color and paragraph alignment of
 * the FontSettings whose Name matches the tag. SetFormats must supply those settings before tagged
 * text is parsed, a needsUpdate flag gates re-rendering, and focus that enters the text box is
 * moved elsewhere.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using RenderMode = Reflector.Branding.FontRenderMode;


namespace Reflector.Branding
{
    internal class FormattableLabel : System.Windows.Forms.UserControl
    {
        // Fields
        private IContainer components = null;
        /// <summary>
        /// Child that shows the rendered text; it is docked to fill the control and formatted span
        /// by span in UpdateText.
        /// </summary>
        private TransparentRichTextBox textBox;
        /// <summary>
        /// Transparent label that can take the focus moved off the text box in OnTextBoxEnter.
        /// </summary>
        private Label focusLabel;

        /// <summary>
        /// Named FontSettings looked up by tag name. It stays null until SetFormats is called, and
        /// FindFormat iterates it, so it must be set before any opening tag is parsed.
        /// </summary>
        private ArrayListWrapper formats;
        /// <summary>
        /// Raw markup last assigned through Text; it starts empty so UpdateText can search it
        /// before any assignment.
        /// </summary>
        private string labelText = "";
        /// <summary>
        /// Set by Text and SetFormats and cleared at the start of UpdateText, so each change
        /// renders once. SetFormats alone does not render, so new formats appear on the next Text
        /// assignment or visibility change.
        /// </summary>
        private bool needsUpdate = false;
        /// <summary>
        /// Base alignment for the whole text, applied before the per-range formats; it is only read
        /// in UpdateText, so a new value shows on the next render.
        /// </summary>
        private HorizontalAlignment textAlignment;
        // Methods
        public FormattableLabel()
        {
            this.InitializeComponent();
            // Allows the control's BackColor to be Color.Transparent.
            this.SetStyle(ControlStyles.SupportsTransparentBackColor, true);
        }

        protected override void Dispose(bool disposing)
        {
            // Owned components are released only on an explicit Dispose, not when called from a
            // finalizer.
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.textBox = new TransparentRichTextBox();
            this.focusLabel = new Label();
            this.SuspendLayout();
            this.textBox.Dock = DockStyle.Fill;
            this.textBox.Location = new Point(0, 0);
            this.textBox.Name = "m_InnerTransparentRTFBox";
            this.textBox.ScrollBars = RichTextBoxScrollBars.None;
            this.textBox.Size = new Size(150, 150);
            this.textBox.TabIndex = 0;
            this.textBox.Text = "";
            this.textBox.Enter += new EventHandler(this.OnTextBoxEnter);
            this.textBox.VisibleChanged += new EventHandler(this.OnTextBoxVisibleChanged);
            this.focusLabel.BackColor = Color.Transparent;
            this.focusLabel.Location = new Point(0x30, 0x80);
            this.focusLabel.Name = "m_TransparentLabel";
            this.focusLabel.TabIndex = 1;
            this.Controls.Add(this.textBox);
            this.Controls.Add(this.focusLabel);
            this.Name = "FormattableLabel";
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Moves focus off the rich text box as soon as it arrives: to the inner label when
        /// GetNextControl finds a control forward from this one, otherwise to the control it finds
        /// backward.
        /// </summary>
        private void OnTextBoxEnter(object sender, EventArgs e)
        {
            if (base.GetNextControl(this, true) != null)
            {
                this.focusLabel.Focus();
            }
            else
            {
                base.GetNextControl(this, false).Focus();
            }
        }

        /// <summary>
        /// Returns the first format whose Name equals the tag name by exact string equality; an
        /// unknown name throws, which aborts UpdateText partway through.
        /// </summary>
        private FontSettings FindFormat(String name)
        {
            foreach (FontSettings format in this.formats)
            {
                if (format.Name == name)
                {
                    return format;
                }
            }
            throw new Exception("Could not find format " + name);
        }

        public ArrayListWrapper GetFormats()
        {
            return this.formats;
        }

        /// <summary>
        /// Replaces the format list and marks the text dirty without rendering, so it should be
        /// called before tagged Text is assigned, or Text reassigned afterwards.
        /// </summary>
        public void SetFormats(ArrayListWrapper value)
        {
            this.formats = value;
            this.needsUpdate = true;
        }

        /// <summary>
        /// Parses labelText in one pass: position walks the raw string, start counts the characters
        /// already emitted, and each open tag pushes a FormatRange that the next close tag pops and
        /// completes, so ranges nest like a stack and are listed in closing order. Example: "Hi
        /// &lt;b&gt;there&lt;/b&gt;" emits "Hi " (start 3), pushes b at 3, emits "there" (start 8),
        /// pops b with End 9, then finds no further '&lt;' and stops with the text "Hi there".
        /// </summary>
        private void UpdateText()
        {
            if ((this.textBox != null) && this.needsUpdate)
            {
                this.needsUpdate = false;
                StringBuilder builder = new StringBuilder();
                int position = 0;
                int tagStart = this.labelText.IndexOf("<");
                int start = 0;
                Stack stack = new Stack();
                ArrayList list = new ArrayList();
                // With no '<' at all, the raw text is shown unformatted.
                if (tagStart == -1)
                {
                    this.textBox.Text = this.labelText;
                }
                else
                {
                    // Copies the text before the first tag; position is 0 here, so the length is
                    // the tag's index.
                    builder.Append(this.labelText.Substring(position, tagStart));
                    position = tagStart;
                    start = tagStart;
                    while (position < this.labelText.Length)
                    {
                        String formatName;
                        int openLength;
                        int closeLength;
                        int nameLength;
                        int textLength;
                        // A <br> adds a line break and advances the output offset by one
                        // character.
                        if (this.labelText.Substring(position, 4) == "<br>")
                        {
                            builder.Append(Environment.NewLine);
                            start++;
                            position += 4;
                            tagStart = position;
                        }
                        else
                        {
                            FormatRange range;
                            // A close tag pops the most recently opened range whatever name it
                            // holds, stores End as start + 1, and skips the tag up to and
                            // including '>'.
                            if (this.labelText.Substring(position, 2) == "</")
                            {
                                range = (FormatRange) stack.Pop();
                                range.End = start + 1;
                                closeLength = this.labelText.IndexOf(">", position) - position;
                                closeLength++;
                                list.Add(range);
                                position += closeLength;
                                tagStart = position;
                            }
                            else
                            {
                                // Open tag: skip '<', read the name up to the next '>', bind it to
                                // its FontSettings, and push it with the current output offset as
                                // Start; openLength then skips the name plus the '>'.
                                range = new FormatRange();
                                position++;
                                nameLength = this.labelText.IndexOf(">", position) - position;
                                formatName = this.labelText.Substring(position, nameLength);
                                range.Start = start;
                                range.Format = this.FindFormat(formatName);
                                stack.Push(range);
                                openLength = formatName.Length + 1;
                                position += openLength;
                                tagStart = position;
                            }
                        }
                        // Finds the next tag and copies the text before it, counting that text in
                        // start so range offsets match the emitted text; adjacent tags give
                        // tagStart == position and copy nothing.
                        tagStart = this.labelText.IndexOf("<", position);
                        if (tagStart > position)
                        {
                            textLength = tagStart - position;
                            start += textLength;
                            builder.Append(this.labelText.Substring(position, textLength));
                            position = tagStart;
                        }
                        // After the last tag, the remainder is appended and parsing ends.
                        if (tagStart == -1)
                        {
                            builder.Append(this.labelText.Substring(position, this.labelText.Length - position));
                            break;
                        }
                    }
                    this.textBox.Text = builder.ToString();
                    // Selecting everything first gives every paragraph the base alignment before
                    // the ranges override parts of it.
                    this.textBox.SelectAll();
                    this.textBox.SelectionAlignment = this.textAlignment;
                    // Ranges are applied in list order, so inner ranges come before the ranges
                    // that enclose them, and an enclosing range's font or color is applied later
                    // over the same characters.
                    foreach (FormatRange item in list)
                    {
                        this.textBox.SelectionStart = item.Start;
                        this.textBox.SelectionLength = item.End - item.Start;
                        FontSettings format = item.Format;
                        // A format with its own font uses that font, with its style merged in when
                        // nonzero; a format with only a style restyles whatever font the selection
                        // already has.
                        if (format.Font != null)
                        {
                            if (format.GetFontStyle() != 0)
                            {
                                this.textBox.SelectionFont = new Font(format.Font, format.GetFontStyle());
                            }
                            else
                            {
                                this.textBox.SelectionFont = format.Font;
                            }
                        }
                        else if (format.GetFontStyle() != 0)
                        {
                            this.textBox.SelectionFont = new Font(this.textBox.SelectionFont, format.GetFontStyle());
                        }
                        // The default control text color leaves the selection color unchanged.
                        if (format.ForeColor != SystemColors.ControlText)
                        {
                            this.textBox.SelectionColor = format.ForeColor;
                        }
                        // Render mode picks the paragraph alignment for the range; any other mode
                        // keeps the alignment set above.
                        switch (format.GetRenderMode())
                        {
                            case RenderMode.Size:
                                this.textBox.SelectionAlignment = HorizontalAlignment.Left;
                                break;

                            case RenderMode.Date:
                                this.textBox.SelectionAlignment = HorizontalAlignment.Center;
                                break;

                            case RenderMode.Type:
                                this.textBox.SelectionAlignment = HorizontalAlignment.Right;
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A visibility change renders any pending change, such as formats set after the text was
        /// assigned.
        /// </summary>
        private void OnTextBoxVisibleChanged(object sender, EventArgs e)
        {
            this.UpdateText();
        }

        // Properties
        public override string Text
        {
            get
            {
                return this.labelText;
            }
            set
            {
                // Stores the raw markup and renders at once if the text box exists.
                this.labelText = value;
                this.needsUpdate = true;
                this.UpdateText();
            }
        }

        public HorizontalAlignment TextAlignment
        {
            set
            {
                this.textAlignment = value;
            }
        }

        // Nested Types
        internal struct FormatRange
        {
            /// <summary>
            /// Start is the output offset where the range begins; End - Start is used as the
            /// selection length.
            /// </summary>
            public FontSettings Format;
            public int Start;
            public int End;
        }
    }
}
