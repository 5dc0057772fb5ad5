/*
 * A RichTextBox that changes the extended window styles used to create its native window, turning
 * on the transparent style and removing the sunken client-edge border.
 */
using System.ComponentModel;
using System.Windows.Forms;

namespace Reflector.Branding
{
    class TransparentRichTextBox : RichTextBox
    {
        private const int WS_EX_TRANSPARENT = 0x20;
        private const int WS_EX_CLIENTEDGE = 0x200;

        /// <summary>
        /// Created empty in InitializeComponent and disposed together with the control.
        /// </summary>
        Container components;

        public TransparentRichTextBox()
        {			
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
            this.components = new System.ComponentModel.Container();
        }

        /// <summary>
        /// WinForms reads CreateParams when it creates the handle, so these style changes apply
        /// only at handle creation or recreation.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams parameters = base.CreateParams;
                // OR sets WS_EX_TRANSPARENT (0x20), and the AND with the complement clears
                // WS_EX_CLIENTEDGE (0x200); every other style bit from the base class is kept.
                parameters.ExStyle |= WS_EX_TRANSPARENT;
                parameters.ExStyle &= ~WS_EX_CLIENTEDGE;
                return parameters;
            }
        }    		
    }
}
