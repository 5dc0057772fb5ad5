namespace Reflector.Metadata
{
	using System;
	using System.IO;

	/// <summary>
	/// Reads the DOS stub, the PE signature, the COFF file header and the optional header of a PE
	/// image (PE32 or PE32+), leaving the reader at the first section header.
	/// </summary>
	internal sealed class PeHeaderReader
	{
		private ushort machine;
		private ushort sectionCount;
		private ushort characteristics;
		private ushort magic;
		private int fileAlignment;
		private ushort subsystem;
		private FileRange[] directories = new FileRange[16];

		public PeHeaderReader(BinaryReader reader)
		{
			Stream stream = reader.BaseStream;
			if (stream.Length < 0x40 || reader.ReadUInt16() != 0x5A4D)
			{
				throw new InvalidOperationException("Invalid DOS header.");
			}
			stream.Position = 0x3C;
			uint peOffset = reader.ReadUInt32();
			if (peOffset > stream.Length - 24)
			{
				throw new InvalidOperationException("Invalid PE header offset.");
			}
			stream.Position = peOffset;
			if (reader.ReadUInt32() != 0x00004550)
			{
				throw new InvalidOperationException("Invalid PE signature.");
			}
			// COFF file header, 20 bytes.
			this.machine = reader.ReadUInt16();
			this.sectionCount = reader.ReadUInt16();
			reader.ReadUInt32(); // TimeDateStamp
			reader.ReadUInt32(); // PointerToSymbolTable
			reader.ReadUInt32(); // NumberOfSymbols
			ushort optionalHeaderSize = reader.ReadUInt16();
			this.characteristics = reader.ReadUInt16();
			long optionalHeader = stream.Position;
			this.magic = reader.ReadUInt16();
			if (this.magic != 0x10B && this.magic != 0x20B)
			{
				throw new InvalidOperationException(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Invalid optional header magic '{0}'.", this.magic.ToString("x4", System.Globalization.CultureInfo.InvariantCulture)));
			}
			bool pe32Plus = this.magic == 0x20B;
			// FileAlignment sits at offset 36 and Subsystem at 68 in both forms. The data
			// directories follow NumberOfRvaAndSizes, at 92 (PE32) or 108 (PE32+).
			stream.Position = optionalHeader + 36;
			this.fileAlignment = reader.ReadInt32();
			stream.Position = optionalHeader + 68;
			this.subsystem = reader.ReadUInt16();
			stream.Position = optionalHeader + (pe32Plus ? 108 : 92);
			int count = reader.ReadInt32();
			for (int i = 0; i < this.directories.Length; i++)
			{
				this.directories[i] = (i < count) ? new FileRange(reader) : new FileRange(0u, 0);
			}
			stream.Position = optionalHeader + optionalHeaderSize;
		}

		public int GetMachine()
		{
			return this.machine;
		}

		public int GetSectionCount()
		{
			return this.sectionCount;
		}

		public int GetCharacteristics()
		{
			return this.characteristics;
		}

		/// <summary>
		/// 0x10B for PE32, 0x20B for PE32+.
		/// </summary>
		public int GetMagic()
		{
			return this.magic;
		}

		public int GetSubsystem()
		{
			return this.subsystem;
		}

		/// <summary>
		/// Data directory 2: the unmanaged resource section.
		/// </summary>
		public FileRange GetResourceDirectory()
		{
			return this.directories[2];
		}

		/// <summary>
		/// Data directory 14: the CLI header; its address is 0 in an image without metadata.
		/// </summary>
		public FileRange GetCliHeaderDirectory()
		{
			return this.directories[14];
		}

		public int FileAlignment
		{
			get { return this.fileAlignment; }
		}
	}
}
