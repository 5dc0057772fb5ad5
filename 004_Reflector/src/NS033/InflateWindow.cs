namespace Reflector.NS033
{
	/// <summary>
	/// The input and output buffers of a raw deflate (RFC 1951) decoder. The caller sets Input,
	/// NextIn and AvailableIn, and OutputBuffer, NextOut and AvailableOut, then calls Inflate until
	/// it returns 1 (end of the data). 0 means progress, -5 no progress, -3 bad data (see Message).
	/// </summary>
	internal sealed class InflateWindow
	{
		internal byte[] Input;

		internal int NextIn;

		internal int AvailableIn;

		internal long TotalIn;

		internal byte[] OutputBuffer;

		internal int NextOut;

		internal int AvailableOut;

		internal long TotalOut;

		internal string Message;

		private readonly InflateStream blocks;

		internal InflateWindow()
		{
			this.blocks = new InflateStream(this, 15);
		}

		internal int Inflate()
		{
			return this.blocks.Process(-5);
		}
	}
}
