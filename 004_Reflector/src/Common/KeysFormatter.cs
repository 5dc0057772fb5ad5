/*
 * Converts a Keys value to its display text with the framework's type converter for Keys, using
 * the invariant culture so the text does not vary with the user's locale.
 */
namespace Reflector.Common
{
    using Reflector.CodeModel;
    using System.Globalization;
    using System.Security.Cryptography;
    using System.Windows.Forms;
    using System.ComponentModel;

    internal sealed class KeysFormatter
    {
        public static string KeysToString(Keys value)
        {
            TypeConverter converter = TypeDescriptor.GetConverter(typeof(Keys));
            // The lock serializes conversions that go through the same converter instance.
            lock (converter)
            {
                return converter.ConvertToString(null, CultureInfo.InvariantCulture, value);
            }
        }
    }
}
