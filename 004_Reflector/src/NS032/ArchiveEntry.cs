/*
 * Reads one zip entry from its central directory record and copies its data out of the archive.
 * The constructor takes fixed offsets from the record; Extract then reads the entry's local
 * header, rejects encrypted entries and methods other than stored or deflate, and skips to the
 * data. The data is read in 8 KB chunks and either copied as it is or inflated through
 * InflateWindow into a 32 KB buffer. Each output chunk feeds a running CRC-32 and byte count,
 * which must match the directory's values at the end.
 */
using System;
using System.IO;
using Ionic.Zip;
using Reflector.NS033;

namespace Reflector.NS032 {
    /// <summary>
    /// One entry of a zip archive, as its central directory record describes it.
    /// </summary>
    internal class ArchiveEntry {
        private string fileName;
        private int flags;
        private int method;
        private uint crc;
        private long compressedSize;
        private long uncompressedSize;
        private long headerOffset;

        /// <summary>
        /// Offsets count from the record start at position: the name length is at 28 and the name
        /// bytes start at 46.
        /// </summary>
        internal ArchiveEntry(byte[] directory, int position) {
            flags = BitConverter.ToUInt16(directory, position + 8);
            method = BitConverter.ToUInt16(directory, position + 10);
            crc = BitConverter.ToUInt32(directory, position + 16);
            compressedSize = BitConverter.ToUInt32(directory, position + 20);
            uncompressedSize = BitConverter.ToUInt32(directory, position + 24);
            headerOffset = BitConverter.ToUInt32(directory, position + 42);
            // Bit 11 marks a UTF-8 name; otherwise the name is in code page 437.
            System.Text.Encoding encoding = (flags & 0x800) != 0 ? System.Text.Encoding.UTF8 : System.Text.Encoding.GetEncoding(437);
            fileName = encoding.GetString(directory, position + 46, BitConverter.ToUInt16(directory, position + 28));
        }

        public string GetFileName() {
            return fileName;
        }

        public bool IsDirectory() {
            return fileName.EndsWith("/");
        }

        /// <summary>
        /// Writes the entry's data to output: stored data as it is, deflated data through the
        /// inflater. A length or CRC-32 that differs from the directory's raises an error.
        /// </summary>
        internal void Extract(Stream archive, Stream output) {
            // The local header is 30 fixed bytes; it is read for its signature and its name and
            // extra-field lengths.
            byte[] header = AssemblyFileChecker.ReadAt(archive, headerOffset, 30);
            if (BitConverter.ToUInt32(header, 0) != 0x04034b50) {
                throw new BadReadException("Bad local header for " + fileName + ".");
            }
            // Bit 0 of the general-purpose flags marks an encrypted entry.
            if ((flags & 1) != 0) {
                throw new BadPasswordException(fileName + " is encrypted, and no password was given.");
            }
            if (method != 0 && method != 8) {
                throw new ZipException(fileName + " uses compression method " + method + ", which is not supported.");
            }
            // The data follows the local name and extra field, whose lengths come from the local
            // header, not the directory. Example: name 10 and extra 4 put the data at headerOffset
            // + 44.
            archive.Position = headerOffset + 30 + BitConverter.ToUInt16(header, 26) + BitConverter.ToUInt16(header, 28);

            // The CRC register starts at all ones and is inverted only for the final comparison.
            uint sum = 0xffffffff;
            long written = 0;
            byte[] input = new byte[8192];
            long remaining = compressedSize;
            InflateWindow codec = method == 8 ? new InflateWindow() : null;
            // For stored data, input doubles as the output buffer, so each chunk read is written
            // out unchanged.
            byte[] outputBuffer = method == 8 ? new byte[32768] : input;
            bool padded = false;
            while (true) {
                int count;
                if (codec == null) {
                    if (remaining == 0) {
                        break;
                    }
                    count = (int)Math.Min(input.Length, remaining);
                    AssemblyFileChecker.ReadFully(archive, input, count);
                    remaining -= count;
                }
                else {
                    // New input is loaded only once the inflater has used up the previous chunk.
                    if (codec.AvailableIn == 0) {
                        if (remaining > 0) {
                            codec.AvailableIn = (int)Math.Min(input.Length, remaining);
                            AssemblyFileChecker.ReadFully(archive, input, codec.AvailableIn);
                            remaining -= codec.AvailableIn;
                        }
                        else if (!padded) {
                            // The decoder looks up to two bytes ahead of the last code; zeros
                            // after the data let it finish.
                            input[0] = 0;
                            input[1] = 0;
                            codec.AvailableIn = 2;
                            padded = true;
                        }
                        else {
                            throw new BadReadException("The compressed data of " + fileName + " ends early.");
                        }
                        codec.Input = input;
                        codec.NextIn = 0;
                    }
                    codec.OutputBuffer = outputBuffer;
                    codec.NextOut = 0;
                    codec.AvailableOut = outputBuffer.Length;
                    int result = codec.Inflate();
                    // Any negative result other than -5 stops extraction; -5 lets the loop go on
                    // and feed more input.
                    if (result < 0 && result != -5) {
                        throw new BadReadException("Bad compressed data in " + fileName + ": " + codec.Message + ".");
                    }
                    count = codec.NextOut;
                    // Result 1 ends the stream: with codec null and remaining 0, the next pass
                    // takes the stored branch and breaks at once.
                    if (result == 1) {
                        codec = null;
                        remaining = 0;
                    }
                }
                sum = ByteTransformer.UpdateCrc(sum, outputBuffer, 0, count);
                output.Write(outputBuffer, 0, count);
                written += count;
            }
            // A byte count that differs from the directory's is reported before the CRC is
            // checked.
            if (written != uncompressedSize) {
                throw new BadReadException(fileName + " holds " + written + " bytes instead of " + uncompressedSize + ".");
            }
            if (~sum != crc) {
                throw new BadCrcException("The CRC-32 of " + fileName + " does not match.");
            }
        }
    }
}
