/*
 * A panel that converts between an enum's members and a combined numeric bit mask. It follows the
 * assembly browser's active item. When that item is an enum type declaration, it lists each member
 * as "Name {value}" in a checked list and enables itself; otherwise it clears the list and
 * disables itself. Checking items ORs their values into the text box. Leaving the text box parses
 * the mask there and checks each member whose bits are all set in it. availableFlags maps each
 * list caption to its value; it is rebuilt together with the list because both directions look
 * values up by caption.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using Reflector;
using Reflector.AssemblyLoading;
using Reflector.CodeModel;

namespace Reflector.NS058
{
    internal class FrmBitFlagConverter : UserControl, ICaptionedItem
    {
        private IAssemblyBrowser assemblyBrowser;
        private IContainer components;
        private CheckedListBox lstEnumItems;
        private Button btnCopy;
        private Label lblHeading;
        private TextBox txtBitMask;
        /// <summary>
        /// Keys are list captions compared without regard to case, so two captions that differ only
        /// in case make Add throw.
        /// </summary>
        private Dictionary<string, ulong> availableFlags = new Dictionary<string, ulong>(StringComparer.CurrentCultureIgnoreCase);

        public FrmBitFlagConverter(IServiceProvider serviceProvider)
        {
            this.assemblyBrowser = (IAssemblyBrowser)serviceProvider.GetService(typeof(IAssemblyBrowser));
            this.assemblyBrowser.ActiveItemChanged += this.OnActiveItemChanged;
            this.InitializeComponent();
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
            this.lstEnumItems = new CheckedListBox();
            this.btnCopy = new Button();
            this.lblHeading = new Label();
            this.txtBitMask = new TextBox();
            this.SuspendLayout();
            // lstEnumItems
            this.lstEnumItems.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            this.lstEnumItems.CheckOnClick = true;
            this.lstEnumItems.FormattingEnabled = true;
            this.lstEnumItems.Location = new System.Drawing.Point(12, 42);
            this.lstEnumItems.Name = "lstEnumItems";
            this.lstEnumItems.Size = new System.Drawing.Size(294, 64);
            this.lstEnumItems.TabIndex = 3;
            this.lstEnumItems.SelectedValueChanged += this.lstEnumItems_SelectedValueChanged;
            // btnCopy
            this.btnCopy.Location = new System.Drawing.Point(222, 3);
            this.btnCopy.Name = "btnCopy";
            this.btnCopy.Size = new System.Drawing.Size(84, 23);
            this.btnCopy.TabIndex = 2;
            this.btnCopy.Text = "Copy";
            this.btnCopy.UseVisualStyleBackColor = true;
            this.btnCopy.Click += this.btnCopy_Click;
            // lblHeading
            this.lblHeading.AutoSize = true;
            this.lblHeading.Location = new System.Drawing.Point(9, 9);
            this.lblHeading.Name = "lblHeading";
            this.lblHeading.Size = new System.Drawing.Size(51, 13);
            this.lblHeading.TabIndex = 0;
            this.lblHeading.Text = "Bit Mask:";
            // txtBitMask
            this.txtBitMask.Location = new System.Drawing.Point(101, 5);
            this.txtBitMask.Name = "txtBitMask";
            this.txtBitMask.Size = new System.Drawing.Size(115, 20);
            this.txtBitMask.TabIndex = 1;
            this.txtBitMask.Leave += this.txtBitMask_Leave;
            // BitFlagConverter
            this.Controls.Add(this.txtBitMask);
            this.Controls.Add(this.lblHeading);
            this.Controls.Add(this.btnCopy);
            this.Controls.Add(this.lstEnumItems);
            this.Name = "BitFlagConverter";
            this.Size = new System.Drawing.Size(319, 123);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        public void OnActiveItemChanged(Object sender, EventArgs e)
        {
            ITypeDeclaration typeDeclaration = this.assemblyBrowser.ActiveItem as ITypeDeclaration;
            // Non-type items and non-enum types are handled the same way: the list is cleared and
            // the panel disabled.
            if ((typeDeclaration != null) && TypeDeclarationFilter.IsEnum(typeDeclaration))
            {
                this.PopulateEnumList(this.assemblyBrowser.ActiveItem);
                this.Enable(true);
            }
            else
            {
                this.ClearEnumList();
                this.Enable(false);
            }
        }

        private void Enable(bool enable) 
        {
            this.Enabled = enable;
        }

        private void btnCopy_Click(Object sender, EventArgs e)
        {
            // Copies whatever text the box holds, even if it was never parsed.
            Clipboard.SetDataObject(this.txtBitMask.Text);
        }

        private void lstEnumItems_SelectedValueChanged(Object sender, EventArgs e)
        {
            // Rebuilt from all checked items each time, so unchecking a member removes its bits;
            // checking 1 and 4 gives "5".
            if (this.assemblyBrowser.ActiveItem is ITypeDeclaration) 
            {
                ulong flags = 0;
                foreach (string flag in lstEnumItems.CheckedItems)
                {
                    // Each list item was added under its caption as a key, so the lookup finds it.
                    flags |= availableFlags[flag];
                }
                txtBitMask.Text = flags.ToString();
            }
        }

        private void txtBitMask_Leave(Object sender, EventArgs e)
        {
            ITypeDeclaration typeDeclaration = this.assemblyBrowser.ActiveItem as ITypeDeclaration;
            if ((typeDeclaration != null) && TypeDeclarationFilter.IsEnum(typeDeclaration))
            {
                this.SelectEnumItems();
            }
            else
            {
                this.ClearSelectedEnumItems();
            }
        }

        private void PopulateEnumList(object item)
        {
            // The dictionary and the list are cleared together so that no stale caption is left
            // behind.
            this.availableFlags.Clear();
            this.ClearEnumList();
            ITypeDeclaration enumeration = item as ITypeDeclaration;
            ulong flagValue;
            String itemName;
            foreach (IFieldDeclaration field in enumeration.Fields)
            {
                // Skips value__, the field that holds the enum's underlying value rather than a
                // member.
                if (field.Name == "value__")
                {
                    continue;
                }
                // Expects every remaining field to have a literal initializer. A negative value
                // keeps the bits of its own type: an int -1 is 4294967295.
                object value = ((ILiteralExpression)field.Initializer).Value;
                // ulong values are taken as they are; other types are widened to long and then
                // masked to their own width, so a short -1 becomes 65535 and a long -1 becomes
                // ulong.MaxValue.
                flagValue = (value is ulong) ? (ulong)value : unchecked((ulong)Convert.ToInt64(value) & (value is sbyte ? 0xFFUL : value is short ? 0xFFFFUL : value is int ? 0xFFFFFFFFUL : ulong.MaxValue));
                // The same caption string is shown in the list and used as the dictionary key.
                itemName = field.Name + " {" + flagValue.ToString() + "}";
                lstEnumItems.Items.Add(itemName);
                this.availableFlags.Add(itemName, flagValue);
            }
        }

        private void SelectEnumItems()
        {
            ulong flags = 0;
            // Text that does not parse as an unsigned decimal, such as empty, negative or hex
            // text, leaves the checks as they are.
            if (ulong.TryParse(this.txtBitMask.Text, out flags))
            {
                this.ClearSelectedEnumItems();
                foreach (KeyValuePair<string, ulong> par in this.availableFlags)
                {
                    ulong flag = par.Value;
                    // A member is checked only if all of its bits are in the mask: for mask 5, the
                    // values 1, 4 and 5 match but 2 and 6 do not, and a zero member always
                    // matches.
                    if ((flags & flag) == flag)
                    {
                        lstEnumItems.SetItemChecked(this.GetFlagIndex(par.Key), true);
                    }
                }
            }
        }

        private void ClearSelectedEnumItems()
        {
            for (int i = 0; i < lstEnumItems.Items.Count; i++)
            {
                lstEnumItems.SetItemChecked(i, false);
            }
        }

        /// <summary>
        /// Linear search with case-sensitive string equality; returns -1 when nothing matches.
        /// </summary>
        private int GetFlagIndex(string flagToFind)
        {
            for (int i = 0; i < lstEnumItems.Items.Count; i++)
            {
                if (lstEnumItems.Items[i].ToString() == flagToFind)
                {
                    return i;
                }
            }
            return -1;
        }

        private void ClearEnumList()
        {
            // The mask is cleared with the list so that it never refers to members that are gone.
            this.txtBitMask.Text = string.Empty;
            this.lstEnumItems.Items.Clear();
        }

        public String Caption
        {
            get
            {
                return "Bit Flag Converter";
            }
        }

        public String Identifier
        {
            get
            {
                return "BitFlagConverter";
            }
        }
    }
}
