/*
 * Extends the formatter with a settable font and code color from System.Drawing.
 */
using System.Drawing;
namespace Reflector.CodeModel
{
    public interface IFormatter2 : IFormatter
    {
        Font Font { get; set; }
        Color CodeColor { get; set; }
    }
}
