namespace Reflector.Metadata
{
	/// <summary>
	/// Reads the rest of a fat method body once its first two bytes have been read: the reader
	/// stands at MaxStack, and flags holds the header flags (0x08 more sections follow the IL, 0x10
	/// zero-initialise locals).
	/// </summary>
	internal sealed class MethodBodyReader : MethodBodyData
	{
		public MethodBodyReader(BlobReader reader, int flags)
		{
			int maxStack = reader.ReadUInt16();
			int codeSize = reader.ReadInt32();
			int localSignatureToken = reader.ReadInt32();
			this.SetHeader(maxStack, (flags & 0x10) != 0, localSignatureToken);
			byte[] code = reader.ReadBytes(codeSize);
			byte[] dataSection = null;
			if ((flags & 0x08) != 0)
			{
				// The sections start on the next 4-byte boundary after the IL. Each begins with a
				// kind byte (0x40 fat, 0x80 another section follows) and a length that counts the
				// 4-byte section header: 1 byte in a small section, 3 bytes in a fat one.
				while ((reader.Position & 3) != 0)
				{
					reader.Position++;
				}
				int start = reader.Position;
				int end = start;
				byte kind;
				do
				{
					reader.Position = end;
					kind = reader.ReadByte();
					int length;
					if ((kind & 0x40) == 0)
					{
						length = reader.ReadByte();
					}
					else
					{
						length = reader.ReadByte() | (reader.ReadByte() << 8) | (reader.ReadByte() << 16);
					}
					if (length < 4)
					{
						break;
					}
					end += length;
				}
				while ((kind & 0x80) != 0);
				reader.Position = start;
				dataSection = reader.ReadBytes(end - start);
			}
			this.SetData(code, dataSection);
		}
	}
}
