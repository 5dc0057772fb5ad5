/*
 * Reads metadata blob bytes in sequence from an array, tracking a current position and a length.
 * Values are read little-endian, except compressed integers, which start with their most
 * significant byte. Each Read advances Position by the number of bytes it consumes. ReadBoolean
 * through ReadBytes do not compare Position with Length, so a read past the end of the array
 * throws from the indexer or from Buffer.BlockCopy.
 */
using System;
using System.IO;
using System.Globalization;

namespace Reflector.Metadata
{
    internal class BlobReader
    {
        private int position;
        private byte[] data;
        private int length;

        /// <summary>
        /// Sizes the buffer to the whole stream length, cast to int, and fills it with a single
        /// Read call starting at index 0.
        /// </summary>
        public BlobReader(Stream stream)
        {
            this.length = (int)stream.Length;
            this.position = 0;
            this.data = new byte[this.length];
            stream.Read(data, 0, this.length);
        }

        /// <summary>
        /// A null array gives a Length of 0.
        /// </summary>
        public BlobReader(byte[] data)
        {
            this.position = 0;
            this.data = data;
            this.length = (data == null) ? 0 : data.Length;
        }

        /// <summary>
        /// Treats position as the start of a blob that begins with a compressed length prefix.
        /// Afterwards Position points at the first content byte and Length is the content size, not
        /// the array size. For example, a prefix byte of 0x05 gives Length 5 and Position
        /// position+1.
        /// </summary>
        public BlobReader(byte[] data, int position)
        {
            this.data = data;
            this.position = position;
            this.length = this.ReadCompressedInt();
        }

        public BlobReader(BinaryReader reader, int size)
        {
            this.data = reader.ReadBytes(size);
            this.position = 0;
            this.length = size;     
        }

        #region Properties...

        public int Length
        {
            get
            {
                return this.length;
            }
            set
            {
                this.length = value;
            }
        }

        public int Position
        {
            get
            {
                return this.position;
            }
            set
            {
                this.position = value;
            }
        }
        #endregion

        public bool ReadBoolean()
        {
           return data[position++] != (byte)0;
        }

        public char ReadChar()
        {
            return (char)this.ReadUInt16();
        }

        public float ReadSingle()
        {
            return BitConverter.ToSingle(this.ReadBytes(4), 0);
        }

        public double ReadDouble()
        {
            return BitConverter.ToDouble(this.ReadBytes(8), 0);
        }

        /// <summary>
        /// Decodes a compressed unsigned integer whose form is set by the top bits of the first
        /// byte. If the top bit is 0, the value is one byte (0 to 0x7F). If the top bits are 10,
        /// two bytes are read: 0x81 0x23 gives (0x01&lt;&lt;8)|0x23 = 0x123. A first byte of 0xFF
        /// returns -1 after consuming only that byte. Otherwise four bytes are read with the top
        /// two bits masked off: 0xC0 0x00 0x40 0x00 gives 0x4000.
        /// </summary>
        public int ReadCompressedInt()
        {
            int b1 = this.data[this.position++];
            if ((b1 & 0x80) == 0)
                return b1;
            
            if ((b1 & 0x40) == 0)//2 Bytes     
                return ((b1 & ~0xc0) << 8) | this.data[this.position++];

            if (b1 == 0xff)
                return -1;

            return ((b1 & ~0xc0) << (8 * 3)) | (this.data[this.position++] << 16) | (this.data[this.position++] << 8) | this.data[this.position++];
        }

        /// <summary>
        /// The first byte is the low byte, so 0x34 0x12 gives 0x1234. ReadUInt16 and ReadChar use
        /// the same order.
        /// </summary>
        public short ReadInt16()
        {
            int b1 = this.data[this.position++];
            int b2 = this.data[this.position++];
            return (short)((ushort)b1 | (((ushort)b2) << 8));
        }

        public sbyte ReadSByte()
        {
            return (sbyte)this.data[this.position++]; 
        }

        public byte ReadByte()
        {
            return this.data[this.position++];
        }

        public ushort ReadUInt16()
        {
            int b1 = this.data[this.position++];
            int b2 = this.data[this.position++];
            return (ushort)((ushort)b1 | (((ushort)b2) << 8));
        }

        /// <summary>
        /// Reads four bytes with b1 as the lowest and b4 as the highest, so 0x78 0x56 0x34 0x12
        /// gives 0x12345678.
        /// </summary>
        public int ReadInt32()
        {
            int b1 = this.data[this.position++];
            int b2 = this.data[this.position++];
            int b3 = this.data[this.position++];
            int b4 = this.data[this.position++];
            return ((((b1 & 0xff) | ((b2 & 0xff) << 8)) | ((b3 & 0xff) << 0x10)) | ((b4 & 0xff) << 0x18));
        }   

        public uint ReadUInt32()
        {
            int b1 = this.data[this.position++];
            int b2 = this.data[this.position++];
            int b3 = this.data[this.position++];
            int b4 = this.data[this.position++];
            return ((((uint)b1) | ((uint)(b2 & 0xff) << 8) | ((uint)(b3 & 0xff) << 0x10)) | ((uint)(b4 & 0xff) << 0x18));
        }

        public long ReadInt64()
        {
            return (long)this.ReadUInt64();
        }

        /// <summary>
        /// Reads the low 32 bits first and then the high 32 bits, which keeps the 8-byte value
        /// little-endian.
        /// </summary>
        public ulong ReadUInt64()
        {
            ulong low = this.ReadUInt32();
            ulong high = this.ReadUInt32();
            return low | high << 32;
        }

        /// <summary>
        /// Copies exactly length bytes from Position and throws if fewer bytes remain in the array.
        /// </summary>
        public byte[] ReadBytes(int length)
        {
            byte[] bytes = new byte[length];
            Buffer.BlockCopy(this.data, this.position, bytes, 0, length);
            this.position += length;
            return bytes;
        }

        public string ReadString(int length)
        {
            return BlobReader2.ReadString(this.data, ref this.position, length);
        }

        public void Skip(int length)
        {
            this.position += length;
        }

        /// <summary>
        /// Formats Position and Length as 8-digit hex, for example [00000004,00000010].
        /// </summary>
        public override string ToString()
        {
            return "[" + this.Position.ToString("X8", CultureInfo.InvariantCulture) + "," + this.Length.ToString("X8", CultureInfo.InvariantCulture) + "]";
        }
    }
}
