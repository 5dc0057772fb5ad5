using System;
using System.Windows.Forms;
using System.ComponentModel;

namespace System.Windows.Forms
{
	/// <summary>
	///		Represents a control on a CommandBar that consists of a button with
	///		a dropdown list associated with them.
	/// </summary>
	[ 
		DesignTimeVisible( false ),
		ToolboxItem( false )
	]
	public class CommandBarComboBox : CommandBarControl
	{
        /// <summary>
        /// Wrapped Windows Forms combo box; null only after Dispose has released it.
        /// </summary>
        private ComboBox comboBox;

        #region Constructors...

        /// <summary>
        ///     Creates a <b>CommandBarComboBox</b> control.
        /// </summary>
        public CommandBarComboBox() : base("None")
        {
            this.comboBox = new ComboBox();
            // A selection change in the list is surfaced as a click on this command bar control,
            // so handlers attached to Click see list picks.
            this.comboBox.SelectedIndexChanged += new System.EventHandler(OnSelectedIndexChanged);
        }

        /// <summary>
        ///     Creates a <b>CommandBarComboBox</b> control.
        /// </summary>
        /// <param name="text">The text of the control.</param>
        /// <param name="comboBox">The ComboBox which wraps the <b>CommandBarComboBox</b> control.</param>
        public CommandBarComboBox(string text, ComboBox comboBox) : base(text)
        {
            this.comboBox = comboBox;
            this.comboBox.SelectedIndexChanged += new System.EventHandler(OnSelectedIndexChanged);
        }
        #endregion

        /// <summary>
        /// Unhooks the handler before dropping the reference so the combo box no longer calls into
        /// this control after disposal. The combo box itself is not disposed here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && this.comboBox != null)
            {
                this.comboBox.SelectedIndexChanged -= new System.EventHandler(OnSelectedIndexChanged);
                this.comboBox = null;
            }
            base.Dispose(disposing);
        }

        #region Event Dispatchers...

        /// <summary>
        /// Raises Click with empty arguments; the new selection is read back through Value.
        /// </summary>
        private void OnSelectedIndexChanged(object sender, System.EventArgs e)
        {
            PerformClick(EventArgs.Empty);
        }
        #endregion

        #region Public Methods...

        /// <summary>
        ///     Returns a <see cref="System.String"/> that represents the value of the
        ///     <b>CommandBarComboBox</b> control.
        /// </summary>
        /// <returns>
        ///     A <see cref="System.String"/> that represents the value of the
        ///     <b>CommandBarComboBox</b> control.
        /// </returns>
        public override string ToString()
        {
            return "ComboBox(" + this.Text + "," + this.Value + ")";
        }
        #endregion

        #region Properties...

        internal ComboBox ComboBox
        {
            get
            {
                return this.comboBox;
            }
        }

        /// <summary>
        ///     Gets or sets a value determining whether current button is enabled.
        /// </summary>
        public override bool Enabled
        {
            get
            {
                return base.Enabled;
            }
            set
            {
                this.comboBox.Enabled = value;
                base.Enabled = value;
            }
        }

        /// <summary>
        ///     Gets the height of the <b>CommandBarComboBox</b> control.
        /// </summary>
        public int Height
        {
            get
            {
                // Reading Handle forces the combo box's window to be created, so the Height read
                // next comes from a live control.
                IntPtr handle = this.comboBox.Handle;
                return this.comboBox.Height;
            }
        }

        /// <summary>
        ///     Gets or sets the value of the <b>CommandBarComboBox</b> control.
        /// </summary>
        public string Value
        {
            get
            {
				return this.comboBox.Text;
            }
            // Null is stored as an empty string, and PropertyChanged is raised only when the text
            // actually changes, so assigning the same value twice fires no event.
            set
            {
                if (value == null)
                    value = string.Empty;

				if (value != this.comboBox.Text)
				{
					this.comboBox.Text = value;
					OnPropertyChanged(new PropertyChangedEventArgs("Value"));
				}
            }
        }

        /// <summary>
        ///     Gets or sets a value determining whether current button is visible.
        /// </summary>
        public override bool Visible
        {
            get
            {
                return base.Visible;
            }
            // Visibility and Enabled are mirrored onto the combo box first, then the base state,
            // so both always agree.
            set
            {
                this.comboBox.Visible = value;
                base.Visible = value;
            }
        }

        /// <summary>
        ///     Gets the width of the <b>CommandBarComboBox</b> control.
        /// </summary>
        public int Width
        {
            get
            {
                // As with Height, the handle is forced into existence before the size is read.
                IntPtr handle = this.comboBox.Handle;
                return this.comboBox.Width;
            }
        }
        #endregion
    }
}
