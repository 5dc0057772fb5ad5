namespace Reflector.Metadata
{
	using System;
	using System.Text;

	/// <summary>
	/// Reads items straight out of a metadata heap held as a byte array: NUL-terminated UTF-8
	/// strings of #Strings and blobs with a compressed length prefix of #Blob and #US.
	/// </summary>
	internal static class BlobReader2
	{
		/// <summary>
		/// Reads the compressed length at position and moves position past it.
		/// </summary>
		private static int ReadLength(byte[] data, ref int position)
		{
			int b1 = data[position++];
			if ((b1 & 0x80) == 0)
			{
				return b1;
			}
			if ((b1 & 0x40) == 0)
			{
				return ((b1 & 0x3F) << 8) | data[position++];
			}
			int value = ((b1 & 0x1F) << 24) | (data[position] << 16) | (data[position + 1] << 8) | data[position + 2];
			position += 3;
			return value;
		}

		/// <summary>
		/// The first byte of the blob at offset, after its length prefix: for a signature, its
		/// calling convention.
		/// </summary>
		public static byte ReadByte(byte[] data, int offset)
		{
			ReadLength(data, ref offset);
			return data[offset];
		}

		/// <summary>
		/// The content of the blob at offset, without its length prefix.
		/// </summary>
		public static byte[] ReadBlob(byte[] data, int offset)
		{
			int length = ReadLength(data, ref offset);
			return ReadBlob(data, offset, length);
		}

		public static byte[] ReadBlob(byte[] data, int offset, int length)
		{
			byte[] result = new byte[length];
			Buffer.BlockCopy(data, offset, result, 0, length);
			return result;
		}

		/// <summary>
		/// The UTF-8 string from offset up to its NUL terminator (or the end of the heap).
		/// </summary>
		public static string ReadString(byte[] data, int offset)
		{
			int end = offset;
			while (end < data.Length && data[end] != 0)
			{
				end++;
			}
			return Encoding.UTF8.GetString(data, offset, end - offset);
		}

		/// <summary>
		/// Length bytes of UTF-8 at position, which is moved past them.
		/// </summary>
		public static string ReadString(byte[] data, ref int position, int length)
		{
			string value = Encoding.UTF8.GetString(data, position, length);
			position += length;
			return value;
		}
	}
}
