/*
 * Holds a four-byte unsigned offset paired with a four-byte signed size, read from or written to a
 * binary stream in that order, offset first. The offset can be read back either as a plain offset
 * or as a relative virtual address. Both values can be changed after construction.
 */
using System.IO;

namespace Reflector.Metadata
{
    class FileRange
    {
        // Fields
        private uint offset;
        private int size;

        // Methods
        public FileRange(BinaryReader reader)
        {
            // The field order matches Write, so a range written by Write reads back with the same
            // two values.
            this.offset = reader.ReadUInt32();
            this.size = reader.ReadInt32();
        }

        public FileRange(uint offset, int size)
        {
            this.offset = offset;
            this.size = size;
        }

        public void SetSize(int value)
        {
            this.size = value;
        }

        public uint GetOffset()
        {
            return this.offset;
        }

        /// <summary>
        /// The offset read as a relative virtual address, as the PE data directories and the CLI
        /// header store it.
        /// </summary>
        public uint GetVirtualAddress()
        {
            return this.offset;
        }

        public void SetOffset(uint value)
        {
            this.offset = value;
        }

        public override string ToString()
        {
            // Both values are shown as eight lowercase hex digits; for example, offset 0x2000 and
            // size 0x48 give "(00002000, 00000048)".
            string[] values = new string[] { "(", this.GetOffset().ToString("x8", System.Globalization.CultureInfo.InvariantCulture), ", ", this.Size.ToString("x8", System.Globalization.CultureInfo.InvariantCulture), ")" };
            return string.Concat(values);
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(this.offset);
            // The cast keeps the same 32 bits that the reader's ReadInt32 reads back, so a
            // negative size round-trips unchanged.
            writer.Write((uint)this.size);
        }

        // Properties
        public int Size
        {
            get
            {
                return this.size;
            }
        }
    }
}
