/*
 * Holds one font setup for branding: a Font and a foreground color exposed as properties, plus a
 * style, a render mode and a name. The style and the render mode are read and written through
 * Get/Set method pairs. The fields are independent, so setting a style does not change Font.Style.
 */
namespace Reflector.Branding
{
    internal sealed class FontSettings
    {
        /// <summary>
        /// With no initializer, the style starts as FontStyle.Regular, the enum's zero value.
        /// </summary>
        private System.Drawing.FontStyle fontStyle;

        public System.Drawing.FontStyle GetFontStyle()
        {
            return fontStyle;
        }

        public void SetFontStyle(System.Drawing.FontStyle value)
        {
            fontStyle = value;
        }

        public FontRenderMode GetRenderMode()
        {
            return renderMode;
        }

        public void SetRenderMode(FontRenderMode value)
        {
            renderMode = value;
        }

        public System.Drawing.Font Font
        {
            get
            {
                return font;
            }
            set
            {
                font = value;
            }
        }

        public System.Drawing.Color ForeColor
        {
            get
            {
                return foreColor;
            }
            set
            {
                foreColor = value;
            }
        }

        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
            }
        }

        /// <summary>
        /// These defaults hold until a setter runs: an 8.25 point font, Size render mode, an empty
        /// name and the system control text color.
        /// </summary>
        private System.Drawing.Font font = new System.Drawing.Font("Tahoma", 8.25f);

        private FontRenderMode renderMode = FontRenderMode.Size;

        private string name = "";

        private System.Drawing.Color foreColor = System.Drawing.SystemColors.ControlText;
    }
}
