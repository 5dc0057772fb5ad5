using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Ionic.Zip;

namespace Reflector.NS032 {
    /// <summary>
    /// Reads a zip archive (.zip, .xap): the entries listed in its central directory, and the data
    /// of one entry on Extract. Stored and deflated entries are read; the data is checked against
    /// the entry's CRC-32.
    /// </summary>
    internal class AssemblyFileChecker : IDisposable, IEnumerable {
        private Stream stream;
        private bool ownsStream;
        private List<ArchiveEntry> entries = new List<ArchiveEntry>();

        public AssemblyFileChecker(string fileName) : this(File.OpenRead(fileName), true) {
        }

        private AssemblyFileChecker(Stream stream, bool ownsStream) {
            this.stream = stream;
            this.ownsStream = ownsStream;
            try {
                ReadCentralDirectory();
            }
            catch {
                Dispose();
                throw;
            }
        }

        public static AssemblyFileChecker Read(string fileName) {
            return new AssemblyFileChecker(fileName);
        }

        /// <summary>
        /// Reads the archive from a seekable stream, which the caller keeps and closes.
        /// </summary>
        public static AssemblyFileChecker Read(Stream stream) {
            return new AssemblyFileChecker(stream, false);
        }

        /// <summary>
        /// True when the file can be read as a zip archive.
        /// </summary>
        public static bool IsAssemblyFileName(string fileName) {
            try {
                using (new AssemblyFileChecker(fileName)) {
                    return true;
                }
            }
            catch (Exception e) when (e is ZipException || e is IOException || e is UnauthorizedAccessException) {
                return false;
            }
        }

        public IEnumerator GetEnumerator() {
            return entries.GetEnumerator();
        }

        /// <summary>
        /// Writes the data of the entry with this name (case ignored) to output.
        /// </summary>
        public void Extract(string fileName, Stream output) {
            ArchiveEntry entry = entries.Find(e => string.Equals(e.GetFileName(), fileName, StringComparison.OrdinalIgnoreCase));
            if (entry == null) {
                throw new ZipException("The archive has no entry named " + fileName + ".");
            }
            entry.Extract(stream, output);
        }

        public void Dispose() {
            if (ownsStream && stream != null) {
                stream.Dispose();
            }
            stream = null;
        }

        /// <summary>
        /// The end-of-central-directory record closes the archive, followed only by a comment of
        /// up to 65535 bytes, so it is searched for backwards from the end.
        /// </summary>
        private void ReadCentralDirectory() {
            long length = stream.Length;
            int tail = (int)Math.Min(length, 22 + 65535);
            byte[] buffer = ReadAt(stream, length - tail, tail);
            int end = tail - 22;
            while (end >= 0 && BitConverter.ToUInt32(buffer, end) != 0x06054b50) {
                end--;
            }
            if (end < 0) {
                throw new BadReadException("Not a zip archive: no end of central directory record.");
            }
            int count = BitConverter.ToUInt16(buffer, end + 10);
            long size = BitConverter.ToUInt32(buffer, end + 12);
            long offset = BitConverter.ToUInt32(buffer, end + 16);
            if (offset + size > length) {
                throw new BadReadException("The central directory lies outside the archive.");
            }
            byte[] directory = ReadAt(stream, offset, (int)size);
            int position = 0;
            for (int i = 0; i < count; i++) {
                if (position + 46 > directory.Length || BitConverter.ToUInt32(directory, position) != 0x02014b50) {
                    throw new BadReadException("Bad central directory entry " + i + ".");
                }
                entries.Add(new ArchiveEntry(directory, position));
                position += 46 + BitConverter.ToUInt16(directory, position + 28) + BitConverter.ToUInt16(directory, position + 30) + BitConverter.ToUInt16(directory, position + 32);
            }
        }

        internal static byte[] ReadAt(Stream stream, long offset, int count) {
            stream.Position = offset;
            byte[] buffer = new byte[count];
            ReadFully(stream, buffer, count);
            return buffer;
        }

        internal static void ReadFully(Stream stream, byte[] buffer, int count) {
            int done = 0;
            while (done < count) {
                int read = stream.Read(buffer, done, count - done);
                if (read <= 0) {
                    throw new BadReadException("The archive ends early.");
                }
                done += read;
            }
        }
    }
}
