/*
 * Shortens a string to exactly size characters by replacing a middle section with an ellipsis. A
 * null string, a string already short enough, or a size under six is returned unchanged.
 */
namespace Reflector.EventSupport
{
	using System.Text;

	internal static class TextTruncation
	{
		private const string Ellipsis = "...";

		public static string TruncateMiddle(string value, int size, float location)
		{
			int longitude = size - Ellipsis.Length;
			if (value == null || value.Length <= size || longitude < Ellipsis.Length)
			{
				return value;
			}

			// For example, size 10 gives longitude 7, and location 0.5 gives start 3: three head
			// characters, the ellipsis and four tail characters.
			int start = (int) (longitude * location);
			if (start < 0)
			{
				start = 0;
			}
			else if (start > longitude)
			{
				start = longitude;
			}
			
			StringBuilder builder = new StringBuilder(size);
			if (start > 0)
			{
				builder.Append(value.Substring(0, start));
			}

			builder.Append(Ellipsis);
			
			if (start < longitude)
			{
				builder.Append(value.Substring(value.Length - (longitude - start), longitude - start));
			}

			return builder.ToString();
		}
	}
}
