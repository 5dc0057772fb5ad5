namespace Reflector.NS033
{
	internal static class InflateUtil
	{
		/// <summary>
		/// Shifts right without carrying the sign bit, as the bit buffer is unsigned.
		/// </summary>
		internal static int ShiftRight(int value, int bits)
		{
			return (int)((uint)value >> bits);
		}
	}
}
