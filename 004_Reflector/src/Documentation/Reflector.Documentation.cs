/*
 * Declares two event delegates and a formatter contract that adds font state to IFormatter. Bold,
 * italic and size setters change the current style, Reset returns to the default, Flush pushes
 * pending output, and Font is write-only.
 */
using System;
using System.Runtime.CompilerServices;
using System.Drawing;

namespace Reflector.Documentation
{
    internal delegate void MessageEventHandler(object sender, MessageEventArgs e);

    internal delegate void MemberRequestEventHandler(object sender, MemberRequestArgs e);

    internal interface IFontFormatter : Reflector.CodeModel.IFormatter
    {
        void Flush();
        void Bind(string name, EventHandler handler);
        [MethodImpl(MethodImplOptions.Synchronized)]
        void AddProgressHandler(Reflector.Common.ItemSelectionEventHandler handler);
        void SetBold(bool value);
        void SetFontSize(int size);
        void SetItalic(bool value);
        void Reset();

        Font Font { set; }
    }
}
