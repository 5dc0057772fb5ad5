namespace Reflector.Metadata
{
	using System;
	using System.IO;

	/// <summary>
	/// Growable little-endian byte buffer with a movable write position. Writing past Length grows
	/// the buffer (a gap left by setting Position beyond the end reads as zeros); Length is the
	/// furthest byte written.
	/// </summary>
	internal sealed class ByteWriter
	{
		private byte[] buffer = new byte[64];
		private int position;
		private int length;

		private void Reserve(int count)
		{
			int end = this.position + count;
			if (end > this.buffer.Length)
			{
				byte[] larger = new byte[Math.Max(end, this.buffer.Length * 2)];
				Buffer.BlockCopy(this.buffer, 0, larger, 0, this.length);
				this.buffer = larger;
			}
			if (end > this.length)
			{
				this.length = end;
			}
		}

		public void WriteByte(byte value)
		{
			this.Reserve(1);
			this.buffer[this.position++] = value;
		}

		public void WriteSByte(sbyte value)
		{
			this.WriteByte((byte) value);
		}

		public void WriteBool(bool value)
		{
			this.WriteByte(value ? (byte) 1 : (byte) 0);
		}

		public void WriteBytes(byte[] value)
		{
			this.Reserve(value.Length);
			Buffer.BlockCopy(value, 0, this.buffer, this.position, value.Length);
			this.position += value.Length;
		}

		public void WriteInt16(short value)
		{
			this.WriteUInt16((ushort) value);
		}

		public void WriteUInt16(ushort value)
		{
			this.Reserve(2);
			this.buffer[this.position++] = (byte) value;
			this.buffer[this.position++] = (byte) (value >> 8);
		}

		/// <summary>
		/// A UTF-16 code unit, two bytes.
		/// </summary>
		public void WriteChar(char value)
		{
			this.WriteUInt16(value);
		}

		public void WriteInt32(int value)
		{
			this.WriteUInt32((uint) value);
		}

		public void WriteUInt32(uint value)
		{
			this.Reserve(4);
			this.buffer[this.position++] = (byte) value;
			this.buffer[this.position++] = (byte) (value >> 8);
			this.buffer[this.position++] = (byte) (value >> 16);
			this.buffer[this.position++] = (byte) (value >> 24);
		}

		public void WriteInt64(long value)
		{
			this.WriteUInt64((ulong) value);
		}

		public void WriteUInt64(ulong value)
		{
			this.WriteUInt32((uint) value);
			this.WriteUInt32((uint) (value >> 32));
		}

		public void WriteSingle(float value)
		{
			this.WriteBytes(BitConverter.GetBytes(value));
		}

		public void WriteDouble(double value)
		{
			this.WriteBytes(BitConverter.GetBytes(value));
		}

		/// <summary>
		/// ECMA-335 compressed unsigned integer, the form BlobReader.ReadCompressedInt reads: one
		/// byte up to 0x7F, two bytes (10xxxxxx) up to 0x3FFF, else four bytes (110xxxxx), high
		/// byte first. Example: 258 gives 0x81 0x02.
		/// </summary>
		public void WriteVarInt(int value)
		{
			if (value >= 0 && value <= 0x7F)
			{
				this.WriteByte((byte) value);
			}
			else if (value >= 0 && value <= 0x3FFF)
			{
				this.WriteByte((byte) (0x80 | (value >> 8)));
				this.WriteByte((byte) value);
			}
			else
			{
				this.WriteByte((byte) (0xC0 | ((value >> 24) & 0x1F)));
				this.WriteByte((byte) (value >> 16));
				this.WriteByte((byte) (value >> 8));
				this.WriteByte((byte) value);
			}
		}

		public byte[] ToArray()
		{
			byte[] result = new byte[this.length];
			Buffer.BlockCopy(this.buffer, 0, result, 0, this.length);
			return result;
		}

		public void WriteTo(Stream stream)
		{
			stream.Write(this.buffer, 0, this.length);
		}

		public int Length
		{
			get { return this.length; }
		}

		public int Position
		{
			get { return this.position; }
			set { this.position = value; }
		}
	}
}
