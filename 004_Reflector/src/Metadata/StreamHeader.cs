/*
 * Reads or writes one metadata stream header: a 32-bit offset, a 32-bit length, and a
 * zero-terminated ASCII name padded to a four-byte boundary.
 */
namespace Reflector.Metadata
{
	using System;
	using System.IO;
	using System.Text;

	internal sealed class StreamHeader
	{
		private int offset;
		private int length;
		private string name;

		public StreamHeader(BinaryReader reader)
		{
			this.offset = reader.ReadInt32();
			this.length = reader.ReadInt32();
			int position = (int) reader.BaseStream.Position;
			byte[] name = new byte[32];
			int i = 0;
			byte value = 0;
			// Bytes up to the terminator are always consumed, even past 32, but only the first 32
			// are kept as the name.
			while ((value = reader.ReadByte()) != 0)
			{
				if (i < name.Length)
				{
					name[i] = value;
				}
				i++;
			}
			i++;
			this.name = Encoding.ASCII.GetString(name).Trim('\0');
			// Padding is measured from the start of the name; for "#~" three bytes are read, so
			// one byte is skipped.
			int alignment = (int) (reader.BaseStream.Position - position) & 3;
			if (alignment != 0)
			{
				reader.BaseStream.Position += 4 - alignment;
			}
		}

		public StreamHeader(string name, int size)
		{
			this.name = name;
			this.length = size;
		}

		public void Write(Stream stream)
		{
			BinaryWriter writer = new BinaryWriter(stream);
			writer.Write(this.offset);
			writer.Write(this.length);
			byte[] name = Encoding.ASCII.GetBytes(this.name);
			writer.Write(name);
			writer.Write((byte) 0);
			while (writer.BaseStream.Length % 4 != 0)
			{
				writer.Write((byte) 0);
			}
		}

		public int Length
		{
			get{return this.length;}
		}

		public string Name
		{
			get{return this.name;}
		}

		public int Offset
		{
			get{return this.offset;}
			set{this.offset = value;}
		}

		public int Size
		{
			get
			{
				// Counts 8 header bytes plus the name and its terminator, rounded up to a multiple
				// of four; "#~" gives 11, which is reported as 12.
				int size = 8 + this.name.Length + 1;
				while (size % 4 != 0)
					size++;
				return size;
			}
		}
	}
}
