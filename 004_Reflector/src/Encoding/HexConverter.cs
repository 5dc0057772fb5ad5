namespace Reflector.Encoding
{
    using System.IO;
    using System.Text;

    internal static class HexConverter
    {
        /// <summary>
        /// The rest of the stream as upper-case hex digits, two per byte, as the add-in file's
        /// AboutIconData element holds the icon.
        /// </summary>
        public static string ToHexString(Stream stream)
        {
            StringBuilder builder = new StringBuilder();
            int value;
            while ((value = stream.ReadByte()) != -1)
            {
                builder.Append(value.ToString("X2", System.Globalization.CultureInfo.InvariantCulture));
            }
            return builder.ToString();
        }
    }
}
