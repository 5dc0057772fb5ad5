/*
 * Draws and measures single strings with the native DrawText call on a GDI device context. The
 * context is either taken from a Graphics object with GetHdc or passed in as a raw handle. Each
 * RenderText or MeasureText call turns the Font into a new GDI font handle, selects it into the
 * context, does its work, then selects the previous font back and deletes the handle. RenderText
 * also sets a transparent background and the text color, and restores both afterwards. It measures
 * the text first through MeasureString, then draws into a rectangle of exactly that size.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Reflector.Gdi
{

    internal class GdiTextRenderer : IDisposable
    {
        /// <summary>
        /// Non-null only when this renderer took the handle from a Graphics; Dispose uses that to
        /// decide whether to release it.
        /// </summary>
        private Graphics graphics;
        private IntPtr deviceContext;

        public GdiTextRenderer(Graphics graphics)
        {
            this.graphics = graphics;
            // After GetHdc the Graphics should not be used for GDI+ drawing until Dispose calls
            // ReleaseHdc.
            this.deviceContext = graphics.GetHdc();
        }

        /// <summary>
        /// The caller keeps ownership of this handle: Dispose only clears the field and does not
        /// release it.
        /// </summary>
        public GdiTextRenderer(IntPtr deviceContext)
        {
            this.graphics = null;
            this.deviceContext = deviceContext;
        }

        public void Dispose()
        {
            if (this.graphics != null)
            {
                this.graphics.ReleaseHdc(this.deviceContext);
                this.graphics = null;
            }
            this.deviceContext = IntPtr.Zero;
        }

        public void RenderText(string text, Point location, Font font, Color color)
        {
            // ToHfont creates a new GDI object on every call; it is deleted at the end, only after
            // the old font is selected back in.
            IntPtr hFont = font.ToHfont();
            IntPtr oldFont = NativeMethods.SelectObject(this.deviceContext, hFont);
            // Mode 1 draws the glyphs without filling the area behind them; the previous mode is
            // kept so it can be restored.
            int oldMode = NativeMethods.SetBkMode(this.deviceContext, 1); // Transparent
            // ToWin32 packs the channels as blue, green, red, so pure red (255, 0, 0) becomes
            // 0x000000FF.
            int oldColor = NativeMethods.SetTextColor(this.deviceContext, ColorTranslator.ToWin32(Color.FromArgb(0, color.R, color.G, color.B))); // 0x00BBGGRR
            // Measured after the new font is selected, so the bounds fit the text in that font.
            Size size = this.MeasureString(text);
            NativeMethods.RECT bounds;
            bounds.Left = location.X;
            bounds.Top = location.Y;
            bounds.Right = bounds.Left + size.Width;
            bounds.Bottom = bounds.Top + size.Height;
            // Uses the same format value 32 as MeasureString, so the drawn text matches the
            // measured rectangle.
            NativeMethods.DrawText(this.deviceContext, text, text.Length, ref bounds, 32);
            // Settings are restored in reverse order of change, which leaves the context as the
            // caller had it.
            NativeMethods.SetTextColor(this.deviceContext, oldColor);
            NativeMethods.SetBkMode(this.deviceContext, oldMode);
            NativeMethods.SelectObject(this.deviceContext, oldFont);
            NativeMethods.DeleteObject(hFont);
        }

        public Size MeasureText(string text, Font font)
        {
            IntPtr hFont = font.ToHfont();
            IntPtr oldFont = NativeMethods.SelectObject(this.deviceContext, hFont);
            Size size = this.MeasureString(text);
            NativeMethods.SelectObject(this.deviceContext, oldFont);
            NativeMethods.DeleteObject(hFont);
            return size;
        }

        /// <summary>
        /// Relies on the caller having already selected the wanted font into the context.
        /// </summary>
        private Size MeasureString(string text)
        {
            NativeMethods.RECT rectangle;
            rectangle.Left = 0;
            rectangle.Right = 0;
            rectangle.Top = 0;
            rectangle.Bottom = 0;
            // With the CalcRect flag DrawText draws nothing and only grows the rectangle to fit
            // the text; because it starts at zero, Right and Bottom are the width and height.
            NativeMethods.DrawText(this.deviceContext, text, text.Length, ref rectangle, 32 | 0x00000400); // CalcRect
            return new Size(rectangle.Right, rectangle.Bottom);
        }

        private sealed class NativeMethods
        {
            [DllImport("gdi32.dll", EntryPoint = "DeleteObject", ExactSpelling = true)]
            public static extern bool DeleteObject(IntPtr hObject);

            [DllImport("user32.dll", EntryPoint = "DrawText", CharSet = CharSet.Auto)]
            public static extern int DrawText(IntPtr hdc, String lpString, int nCount, ref RECT lpRect, int uFormat);

            [DllImport("gdi32.dll", EntryPoint = "SetBkMode")]
            public static extern int SetBkMode(IntPtr hDC, int nBkMode);

            [DllImport("gdi32.dll", EntryPoint = "SetTextColor")]
            public static extern int SetTextColor(IntPtr hDC, int crColor);

            [DllImport("gdi32.dll", EntryPoint = "SelectObject")]
            public static extern IntPtr SelectObject(IntPtr hdc, IntPtr hObject);

            private NativeMethods()
            {
            }

            /// <summary>
            /// Sequential layout keeps the Left, Top, Right, Bottom order that the native RECT
            /// expects when it is passed by reference.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            public struct RECT
            {
                public int Left;
                public int Top;
                public int Right;
                public int Bottom;
            }
        }
    }
}
