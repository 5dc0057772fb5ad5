namespace Reflector.NS032 {
    /// <summary>
    /// The traditional PKWARE zip encryption: three keys, set from the password and updated with
    /// each plain byte, give the byte that is xored with the data. Also holds the CRC-32 that the
    /// keys and the zip entries use.
    /// </summary>
    internal class ByteTransformer {
        private static readonly uint[] crcTable = MakeCrcTable();
        private uint key0 = 0x12345678;
        private uint key1 = 0x23456789;
        private uint key2 = 0x34567890;

        public ByteTransformer(string password) {
            foreach (byte b in System.Text.Encoding.GetEncoding(437).GetBytes(password)) {
                UpdateKeys(b);
            }
        }

        /// <summary>
        /// Decrypts the first length bytes.
        /// </summary>
        public byte[] Decrypt(byte[] cipherText, int length) {
            byte[] plainText = new byte[length];
            for (int i = 0; i < length; i++) {
                plainText[i] = (byte)(cipherText[i] ^ KeyByte());
                UpdateKeys(plainText[i]);
            }
            return plainText;
        }

        /// <summary>
        /// Encrypts the first length bytes.
        /// </summary>
        public byte[] Encrypt(byte[] plainText, int length) {
            byte[] cipherText = new byte[length];
            for (int i = 0; i < length; i++) {
                cipherText[i] = (byte)(plainText[i] ^ KeyByte());
                UpdateKeys(plainText[i]);
            }
            return cipherText;
        }

        /// <summary>
        /// Carries a CRC-32 (start value 0xffffffff, final value inverted) over bytes.
        /// </summary>
        internal static uint UpdateCrc(uint crc, byte[] buffer, int offset, int count) {
            for (int i = offset; i < offset + count; i++) {
                crc = crcTable[(crc ^ buffer[i]) & 0xff] ^ (crc >> 8);
            }
            return crc;
        }

        private byte KeyByte() {
            uint temp = (key2 | 2) & 0xffff;
            return (byte)((temp * (temp ^ 1)) >> 8);
        }

        private void UpdateKeys(byte b) {
            key0 = crcTable[(key0 ^ b) & 0xff] ^ (key0 >> 8);
            key1 = (key1 + (key0 & 0xff)) * 134775813 + 1;
            key2 = crcTable[(key2 ^ (key1 >> 24)) & 0xff] ^ (key2 >> 8);
        }

        private static uint[] MakeCrcTable() {
            uint[] table = new uint[256];
            for (uint n = 0; n < 256; n++) {
                uint c = n;
                for (int k = 0; k < 8; k++) {
                    c = (c & 1) != 0 ? 0xedb88320 ^ (c >> 1) : c >> 1;
                }
                table[n] = c;
            }
            return table;
        }
    }
}
