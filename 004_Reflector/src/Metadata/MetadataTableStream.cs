/*
 * Parses the header of a metadata table stream from a BinaryReader: it checks the version, takes
 * heap index widths from the flag byte, reads one row count per table present in the valid mask,
 * then creates a MetadataTable for each table number from 0x00 to 0x2c with a row size built from
 * those counts. Row sizes come from GetTableIndexSize and GetCodedIndexSize, which turn row counts
 * into 2- or 4-byte widths and cache them in indexSizes, so every row count must be read before
 * the first table is created. The indexer later hands out the stored tables.
 */
using System;
using System.Globalization;
using System.IO;

namespace Reflector.Metadata
{
	internal sealed class MetadataTableStream
	{
		private int stringIndexSize;
		private int blobIndexSize;
		private int guidIndexSize;
		private short version;
		/// <summary>
		/// One row count per table number; a table whose bit is clear in the valid mask keeps 0.
		/// </summary>
		private int[] rowCounts = new int[64];
		/// <summary>
		/// Cache of index widths where 0 means not yet computed; slots below 64 hold plain table
		/// index widths, and the coded index kinds passed in this file use slots 64 to 82.
		/// </summary>
		private int[] indexSizes = new int[96];
		/// <summary>
		/// Tables by table number; slots above 0x2c are never filled, and Remove can empty others.
		/// </summary>
		private MetadataTable[] tables = new MetadataTable[64];

		public MetadataTableStream(BinaryReader reader)
		{
			// The first four bytes of the header are read and discarded.
			reader.ReadInt32();
			// The first version byte becomes the high byte, so bytes 2 then 0 give 0x200 (512).
			this.version = (short)((reader.ReadByte() << 8) | reader.ReadByte());
			byte flags = reader.ReadByte();
			reader.ReadByte();
			ulong valid = reader.ReadUInt64();
			ulong sorted = reader.ReadUInt64();
			// Only 0x100, 0x101 and 0x200 are accepted; any other value stops parsing before the
			// row counts are read.
			if (this.Version != 256 && this.Version != 257 && this.Version != 512)
			{
				throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Invalid meta-data table header version {0}.", this.version.ToString("x4", CultureInfo.InvariantCulture)));
			}
			// A set flag bit widens that heap's indexes from 2 to 4 bytes: bit 0 sets
			// stringIndexSize, bit 1 guidIndexSize and bit 2 blobIndexSize.
			this.stringIndexSize = (flags & 1) == 0 ? 2 : 4;
			this.guidIndexSize = (flags & 2) == 0 ? 2 : 4;
			this.blobIndexSize = (flags & 4) == 0 ? 2 : 4;
			for (int index = 0; index < 64; index++)
			{
				// Counts are read only for set bits, in ascending bit order; a mask of 0b101 reads
				// two counts into slots 0 and 2, and slot 1 stays 0.
				this.rowCounts[index] = (valid & ((ulong)1 << index)) != 0 ? reader.ReadInt32() : 0;
			}
			// Extra bytes added to the row size of table 0x2a, chosen by version: 4 for 0x100, 2
			// for 0x101, none for 0x200.
			int size = 0;
			switch (this.Version)
			{
				case 0x100:
					size = 4;
					break;
				case 0x101:
					size = 2;
					break;
				case 0x200:
					size = 0;
					break;
			}
			// Each row size in bytes is the sum of a fixed part and the index widths derived from
			// the row counts read above.
			this.LoadTable(0x00, reader, 2 + this.GetStringIndexSize() + this.GetBlobIndexSize() + this.GetBlobIndexSize() + this.GetBlobIndexSize()); // module
			this.LoadTable(0x01, reader, this.GetCodedIndexSize(68) + this.GetStringIndexSize() + this.GetStringIndexSize()); // typeref
			this.LoadTable(0x02, reader, 4 + this.GetStringIndexSize() + this.GetStringIndexSize() + this.GetCodedIndexSize(64) + this.GetTableIndexSize(0x04) + this.GetTableIndexSize(0x06)); // typedef
			this.LoadTable(0x03, reader, this.GetTableIndexSize(0x04)); // fieldptr
			this.LoadTable(0x04, reader, 2 + this.GetStringIndexSize() + this.GetGuidIndexSize()); // field
			this.LoadTable(0x05, reader, this.GetTableIndexSize(0x06)); // methodptr
			this.LoadTable(0x06, reader, 8 + this.GetStringIndexSize() + this.GetGuidIndexSize() + this.GetTableIndexSize(0x08)); // methoddef
			this.LoadTable(0x07, reader, this.GetTableIndexSize(0x08)); // paramptr
			this.LoadTable(0x08, reader, 4 + this.GetStringIndexSize()); // param
			this.LoadTable(0x09, reader, this.GetTableIndexSize(0x02) + this.GetCodedIndexSize(64)); // interfaceimpl
			this.LoadTable(0x0a, reader, this.GetCodedIndexSize(71) + this.GetStringIndexSize() + this.GetGuidIndexSize()); // memberref
			this.LoadTable(0x0b, reader, 2 + this.GetCodedIndexSize(65) + this.GetGuidIndexSize()); // constant
			this.LoadTable(0x0c, reader, this.GetCodedIndexSize(81) + this.GetCodedIndexSize(66) + this.GetGuidIndexSize()); // customattribute
			this.LoadTable(0x0d, reader, this.GetCodedIndexSize(69) + this.GetGuidIndexSize()); // fieldmarshal
			this.LoadTable(0x0e, reader, 2 + this.GetCodedIndexSize(70) + this.GetGuidIndexSize()); // declsecurity
			this.LoadTable(0x0f, reader, 6 + this.GetTableIndexSize(0x02)); // classlayout
			this.LoadTable(0x10, reader, 4 + this.GetTableIndexSize(0x04)); // fieldlayout
			this.LoadTable(0x11, reader, this.GetGuidIndexSize()); // standalonesig
			this.LoadTable(0x12, reader, this.GetTableIndexSize(0x02) + this.GetTableIndexSize(0x14)); // eventmap
			this.LoadTable(0x13, reader, this.GetTableIndexSize(0x14)); // eventptr
			this.LoadTable(0x14, reader, 2 + this.GetStringIndexSize() + this.GetCodedIndexSize(64)); // event
			this.LoadTable(0x15, reader, this.GetTableIndexSize(0x02) + this.GetTableIndexSize(0x17)); // propertymap
			this.LoadTable(0x16, reader, this.GetTableIndexSize(0x17)); // propertyptr
			this.LoadTable(0x17, reader, 2 + this.GetStringIndexSize() + this.GetGuidIndexSize()); // property
			this.LoadTable(0x18, reader, 2 + this.GetTableIndexSize(0x06) + this.GetCodedIndexSize(67)); // methodsemantics
			this.LoadTable(0x19, reader, this.GetTableIndexSize(0x02) + this.GetCodedIndexSize(72) + this.GetCodedIndexSize(72)); // methodimpl
			this.LoadTable(0x1a, reader, this.GetStringIndexSize()); // moduleref
			this.LoadTable(0x1b, reader, this.GetGuidIndexSize()); // typespec
			this.LoadTable(0x1c, reader, 2 + this.GetCodedIndexSize(73) + this.GetStringIndexSize() + this.GetTableIndexSize(0x00)); // implmap
			this.LoadTable(0x1d, reader, 4 + this.GetTableIndexSize(0x04)); // fieldrva
			this.LoadTable(0x1e, reader, 8); // enclog
			this.LoadTable(0x1f, reader, 4); // encmap
			this.LoadTable(0x20, reader, 16 + this.GetGuidIndexSize() + this.GetStringIndexSize() + this.GetStringIndexSize()); // assembly
			this.LoadTable(0x21, reader, 4); // assemblyprocessor
			this.LoadTable(0x22, reader, 12); // assemblyos
			this.LoadTable(0x23, reader, 12 + this.GetGuidIndexSize() + this.GetStringIndexSize() + this.GetStringIndexSize() + this.GetGuidIndexSize()); // assemblyref
			this.LoadTable(0x24, reader, 4 + this.GetTableIndexSize(0x23)); // assemblyrefprocessor
			this.LoadTable(0x25, reader, 12 + this.GetTableIndexSize(0x23)); // assemblyrefos
			this.LoadTable(0x26, reader, 4 + this.GetStringIndexSize() + this.GetGuidIndexSize()); // file
			this.LoadTable(0x27, reader, 8 + this.GetStringIndexSize() + this.GetStringIndexSize() + this.GetCodedIndexSize(80)); // exportedtype
			this.LoadTable(0x28, reader, 8 + this.GetStringIndexSize() + this.GetCodedIndexSize(80)); // manifestresource
			this.LoadTable(0x29, reader, this.GetTableIndexSize(0x02) + this.GetTableIndexSize(0x02)); // nestedclass
			this.LoadTable(0x2a, reader, 4 + this.GetCodedIndexSize(82) + this.GetStringIndexSize() + size); // genericparam
			this.LoadTable(0x2b, reader, this.GetCodedIndexSize(72) + this.GetGuidIndexSize()); // methodspec
			this.LoadTable(0x2c, reader, this.GetTableIndexSize(0x2a) + this.GetCodedIndexSize(64)); // genericparamconstraint
		}

		public int GetStringIndexSize()
		{
			return this.stringIndexSize;
		}

		public int GetBlobIndexSize()
		{
			return this.guidIndexSize;
		}

		public int GetGuidIndexSize()
		{
			return this.blobIndexSize;
		}

		/// <summary>
		/// Computes the width once and caches it: up to 65535 rows fit in 2 bytes, more need 4, so
		/// 70000 rows give 4 and an empty table gives 2.
		/// </summary>
		public int GetTableIndexSize(int index)
		{
			int size = this.indexSizes[index];
			if (size == 0)
			{
				size = this.rowCounts[index] <= 65535 ? 2 : 4;
				this.indexSizes[index] = size;
			}
			return size;
		}

		/// <summary>
		/// The width of a coded index depends on the largest row count among its candidate tables,
		/// shifted left by the tag bits for that many candidates; 2 bytes are used if the result is
		/// at most 65535. For example, 20000 rows shifted by 2 tag bits gives 80000, so 4 bytes.
		/// </summary>
		public int GetCodedIndexSize(int index)
		{
			int size = this.indexSizes[index];
			if (size == 0)
			{
				int[] indices = CodedIndexBuilder.GetCodedTokenTable(index);
				int maximum = 0;
				for (int position = 0; position < indices.Length; position++)
				{
					// Entries of 0x70 are skipped, since that value lies outside the 64 row-count
					// slots.
					if (indices[position] != 0x0070)
					{
						if (maximum < this.rowCounts[indices[position]])
						{
							maximum = this.rowCounts[indices[position]];
						}
					}
				}
				maximum = maximum << CodedIndexBuilder.GetCodedTokenBits(indices.Length);
				this.indexSizes[index] = size = maximum <= 65535 ? 2 : 4;
			}
			return size;
		}

		/// <summary>
		/// Returns 0 for a table absent from the valid mask.
		/// </summary>
		public int GetRowCount(int index)
		{
			return this.rowCounts[index];
		}

		private void LoadTable(int index, BinaryReader reader, int size)
		{
			this.tables[index] = new MetadataTable(index, this, reader, size);
		}

		/// <summary>
		/// After this the indexer must not be used for that table number, because it calls Reset on
		/// whatever the slot holds.
		/// </summary>
		public void Remove(int table)
		{
			this.tables[table] = null;
		}

		/// <summary>
		/// Returns the stored table after calling Reset on it, so repeated lookups give the same
		/// instance. An empty slot, from Remove or a number above 0x2c, makes the Reset call fail.
		/// </summary>
		public MetadataTable this[int index]
		{
			get
			{
				MetadataTable table = this.tables[index];
				table.Reset();
				return table;
			}
		}

		public short Version
		{
			get
			{
				return this.version;
			}
		}
	}
}
