namespace Reflector.Metadata
{
	using System;
	using System.IO;
	using System.Text;

	/// <summary>
	/// One 40-byte PE section header. Maps relative virtual addresses inside the section's raw data
	/// to file offsets.
	/// </summary>
	internal sealed class Section
	{
		private string name;
		private uint virtualSize;
		private uint virtualAddress;
		private uint sizeOfRawData;
		private uint pointerToRawData;
		private uint pointerToRelocations;
		private uint pointerToLineNumbers;
		private ushort numberOfRelocations;
		private ushort numberOfLineNumbers;
		private uint characteristics;

		public Section(BinaryReader reader)
		{
			this.name = Encoding.ASCII.GetString(reader.ReadBytes(8)).TrimEnd('\0');
			this.virtualSize = reader.ReadUInt32();
			this.virtualAddress = reader.ReadUInt32();
			this.sizeOfRawData = reader.ReadUInt32();
			this.pointerToRawData = reader.ReadUInt32();
			this.pointerToRelocations = reader.ReadUInt32();
			this.pointerToLineNumbers = reader.ReadUInt32();
			this.numberOfRelocations = reader.ReadUInt16();
			this.numberOfLineNumbers = reader.ReadUInt16();
			this.characteristics = reader.ReadUInt32();
		}

		/// <summary>
		/// Returns the file offset of address, or -1 when the address lies outside the section's
		/// raw data. Example: address 0x2010 in a section at 0x2000 with raw data at 0x200 gives
		/// 0x210.
		/// </summary>
		public int GetFileOffset(uint address)
		{
			if (address >= this.virtualAddress && address - this.virtualAddress < this.sizeOfRawData)
			{
				return (int) (address - this.virtualAddress + this.pointerToRawData);
			}
			return -1;
		}

		public void Write(BinaryWriter writer)
		{
			byte[] bytes = new byte[8];
			Encoding.ASCII.GetBytes(this.name, 0, Math.Min(this.name.Length, 8), bytes, 0);
			writer.Write(bytes);
			writer.Write(this.virtualSize);
			writer.Write(this.virtualAddress);
			writer.Write(this.sizeOfRawData);
			writer.Write(this.pointerToRawData);
			writer.Write(this.pointerToRelocations);
			writer.Write(this.pointerToLineNumbers);
			writer.Write(this.numberOfRelocations);
			writer.Write(this.numberOfLineNumbers);
			writer.Write(this.characteristics);
		}

		public string Name
		{
			get { return this.name; }
		}

		/// <summary>
		/// The bytes the section takes in the file.
		/// </summary>
		public int Size
		{
			get { return (int) this.sizeOfRawData; }
		}
	}
}
