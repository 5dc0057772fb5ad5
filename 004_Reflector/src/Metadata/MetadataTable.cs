/*
 * Reads the rows of one metadata table, column by column, through a reader sized to Count ×
 * rowSize bytes. Each read call consumes the next column of the current row, so callers must set
 * Position to a row and then call the readers in the table's column order. Heap, table and coded
 * indices are 2 or 4 bytes wide depending on heap size flags and row counts held by the
 * MetadataTableStream. Table and coded indices come back as tokens with the table number in the
 * top byte.
 */
namespace Reflector.Metadata
{
    using Reflector.Metadata;
    using System.IO;

    internal sealed class MetadataTable
    {
        private int tableIndex;
        private int rowSize;
        private MetadataTableStream tableStream;
        private BlobReader reader;
        private bool largeStrings;
        private bool largeGuids;
        private bool largeBlobs;

        public MetadataTable(int tableIndex, MetadataTableStream tableStream, BinaryReader binaryReader, int rowSize)
        {
            this.tableIndex = tableIndex;
            this.rowSize = rowSize;
            this.tableStream = tableStream;
            // Count comes from the table stream, so its row counts must be known before the table
            // is built.
            this.reader = new BlobReader(binaryReader, this.Count * rowSize);
            this.largeStrings = tableStream.GetStringIndexSize() == 4;
            // MetadataTableStream's GetBlobIndexSize returns the GUID index size and GetGuidIndexSize
            // the blob one (its row sizes rely on that), hence the crossed calls.
            this.largeGuids = tableStream.GetBlobIndexSize() == 4;
            this.largeBlobs = tableStream.GetGuidIndexSize() == 4;
        }

        public ushort ReadUInt16() =>
            this.reader.ReadUInt16();

        public int ReadInt32() =>
            this.reader.ReadInt32();

        public uint ReadUInt32() =>
            this.reader.ReadUInt32();

        public int ReadStringIndex()
        {
            if (this.largeStrings)
            {
                return this.reader.ReadInt32();
            }
            return this.reader.ReadUInt16();
        }

        /// <summary>
        /// The target table's rows fit in 16 bits when there are at most 65535 of them. Example:
        /// table 2 with raw row 5 gives 0x02000005.
        /// </summary>
        public int ReadTableIndex(int table) => 
            ((table << 0x18) | ((this.tableStream.GetRowCount(table) <= 0xffff) ? this.reader.ReadUInt16() : this.reader.ReadInt32()));

        public int ReadGuidIndex()
        {
            if (this.largeGuids)
            {
                return this.reader.ReadInt32();
            }
            return this.reader.ReadUInt16();
        }

        public int ReadBlobIndex()
        {
            if (this.largeBlobs)
            {
                return this.reader.ReadInt32();
            }
            return this.reader.ReadUInt16();
        }

        public int ReadCodedIndex(int codedIndexType)
        {
            int num = (this.tableStream.GetCodedIndexSize(codedIndexType) == 4) ? this.reader.ReadInt32() : this.reader.ReadUInt16();
            if (num != 0)
            {
                int[] iArray = CodedIndexBuilder.GetCodedTokenTable(codedIndexType);
                int nvisBits = CodedIndexBuilder.GetCodedTokenBits(iArray.Length);
                // The low nvisBits bits pick the table from the tag list, and the rest is the row.
                // For example, with 2 tag bits, raw 0x0D gives tag 1 and row 3.
                int index = num & ~(-1 << (nvisBits & 0x1f));
                if (index < iArray.Length)
                {
                    int num3 = num >> (nvisBits & 0x1f);
                    return ((iArray[index] << 0x18) | num3);
                }
            }
            // A raw 0, or a tag past the end of the list, yields 0.
            return 0;
        }

        public void Reset()
        {
            this.reader.Position = 0;
        }

        public int Count =>
            this.tableStream.GetRowCount(this.tableIndex);

        public int Position
        {
            // Rows count from 0, so row 3 with 14-byte rows starts at byte 42.
            set => 
                this.reader.Position = value * this.rowSize;
        }
    }
}
