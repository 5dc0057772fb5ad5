/*
 * Handles the text size menu command for the disassembler window by changing the font size of the
 * first control in that window's content. The new size depends on the caption of the clicked item.
 * On the first call the control's current font is kept as the base, so each later size is worked
 * out from that base and not from the previous choice. The clicked item is then checked and every
 * other check box in the menus with that name is unchecked. The sender is cast both to a button
 * and to a check box, so it has to be both.
 */
using System.Drawing;
using Reflector;
using Reflector.AssemblyLoading;
using Reflector.Images;
using Reflector.NS056;

namespace Reflector.NS057
{
    internal class DisassemblerTextSize : CommandItem
    {
        private IWindow window;
        private Font baseFont;
        /// <summary>
        /// Half the base size, truncated: a 9-point base gives 4, so Larger is 13 and Largest is
        /// 17.
        /// </summary>
        private int baseStep;

        public DisassemblerTextSize(System.IServiceProvider serviceProvider)
            : base(serviceProvider, "DisassemblerTextSize")
        {
            this.window = ServiceLocator.GetService<IWindowManager>(serviceProvider).Windows["DisassemblerWindow"];
        }

        internal override void OnInvoke(object sender, System.EventArgs arguments)
        {
            UsageTracker.Track("DisassemblerTextSize");
            // With no child control, nothing changes, not even the menu check marks.
            if (this.window.Content.Controls.Count > 0)
            {
                // Set only once, so repeated clicks on Larger do not keep growing the font.
                if (this.baseFont == null)
                {
                    this.baseFont = this.window.Content.Controls[0].Font;
                    this.baseStep = (int)(this.baseFont.Size / 2.0f);
                }
                if (((ICommandBarButton)sender).Text == "Largest")
                {
                    ApplyFontSize(this.baseFont.Size + this.baseStep * 2);
                }
                else if (((ICommandBarButton)sender).Text == "Larger")
                {
                    ApplyFontSize(this.baseFont.Size + this.baseStep);
                }
                else if (((ICommandBarButton)sender).Text == "Smallest")
                {
                    // The smaller settings use fixed steps of 2 and 1 points, not baseStep; an
                    // 8-point base gives 6 and 7.
                    ApplyFontSize(this.baseFont.Size - 2.0f);
                }
                else if (((ICommandBarButton)sender).Text == "Smaller")
                {
                    ApplyFontSize(this.baseFont.Size - 1.0f);
                }
                else
                {
                    // Any other caption restores the base size.
                    ApplyFontSize(this.baseFont.Size);
                }
                this.CheckCommandBarMenus((ICommandBarCheckBox)sender);
            }
        }

        private void ApplyFontSize(float fontSize)
        {
            // Builds the font from the base family and size only, so any bold or italic style of
            // the base font is not carried over.
            this.window.Content.Controls[0].Font = new Font(this.baseFont.FontFamily, fontSize);
        }

        private void CheckCommandBarMenus(ICommandBarCheckBox valueItem)
        {
            if (valueItem != null)
            {
                // Goes through every menu with this name and compares items by caption, so all
                // copies of the menu show the same check mark.
                foreach (ICommandBarMenu menu in this.GetCommandBar().GetItemsByName("Disassembler Text Size"))
                {
                    foreach (ICommandBarItem item in menu.Items)
                    {
                        ICommandBarCheckBox checkItem = item as ICommandBarCheckBox;
                        if (checkItem != null)
                        {
                            checkItem.Checked = checkItem.Text == valueItem.Text;
                        }
                    }
                }
            }
        }
    }
}
