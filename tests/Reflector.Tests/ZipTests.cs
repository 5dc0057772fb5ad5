/*
 * Checks that assemblies packed in zip archives list and extract with their bytes unchanged, and
 * that damaged archives fail with the library's zip exceptions. Two archives are built in memory
 * around this test assembly's own bytes. One is deflated by System.IO.Compression and also holds a
 * folder entry and an empty entry. The other is stored, with every header written by hand. The
 * first test writes both to a fresh temp folder and goes through IOHelper's listing and
 * extraction. The second corrupts a non-zip file, deflated data and stored data in turn.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Ionic.Zip;
using Reflector.NS032;
using Reflector.PowerCommands.Common;
using Xunit;

namespace Reflector.Tests
{
    public class ZipTests
    {
        /// <summary>
        /// The test assembly's own file is the payload, so extracted output can be compared byte
        /// for byte with a known, non-trivial input.
        /// </summary>
        private static readonly byte[] Assembly = File.ReadAllBytes(typeof(ZipTests).Assembly.Location);

        private static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "ZipTests" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        // The deflated zip holds the assembly, a folder entry and an empty (stored) entry.
        private static byte[] DeflatedZip()
        {
            MemoryStream zip = new MemoryStream();
            using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create))
            {
                using (Stream entry = archive.CreateEntry("bin/Test.dll").Open())
                {
                    entry.Write(Assembly, 0, Assembly.Length);
                }
                archive.CreateEntry("bin/");
                archive.CreateEntry("Empty.exe");
            }
            // ToArray runs after the archive is disposed, because disposing writes the central
            // directory; a MemoryStream still allows ToArray once closed.
            return zip.ToArray();
        }

        // ZipArchive deflates whatever it is given, so the stored (method 0) archive is written here.
        private static byte[] StoredZip(string name, byte[] data)
        {
            // CRC-32 with the reflected polynomial 0xEDB88320, started at all ones; the final
            // complement is applied where the value is written.
            uint crc = ~0u;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                {
                    // -(int)(crc & 1) is 0 or all one bits, so the polynomial is XORed in only
                    // when the bit shifted out was 1.
                    crc = (crc >> 1) ^ (0xEDB88320u & (uint)-(int)(crc & 1));
                }
            }
            byte[] fileName = System.Text.Encoding.ASCII.GetBytes(name);
            MemoryStream zip = new MemoryStream();
            BinaryWriter w = new BinaryWriter(zip);
            // Local file header: signature, version 20, an int 0 covering flags and method (method
            // 0 = stored), and an int 0 covering time and date.
            w.Write(0x04034b50); w.Write((short)20); w.Write(0); w.Write(0);
            // Compressed and uncompressed sizes are both the data length because stored data is
            // not compressed; the extra field length is 0.
            w.Write(~crc); w.Write(data.Length); w.Write(data.Length); w.Write((short)fileName.Length); w.Write((short)0);
            w.Write(fileName); w.Write(data);
            int directory = (int)zip.Position;
            w.Write(0x02014b50); w.Write((short)20); w.Write((short)20); w.Write(0); w.Write(0);
            // The four int zeros cover extra and comment lengths, disk start and internal
            // attributes, external attributes, and the local header offset, which is 0 because
            // that header opens the stream.
            w.Write(~crc); w.Write(data.Length); w.Write(data.Length); w.Write((short)fileName.Length); w.Write(0); w.Write(0); w.Write(0); w.Write(0);
            w.Write(fileName);
            int end = (int)zip.Position;
            // End record: an int 0 for both disk numbers, one entry on this disk and in total,
            // then the directory's size and offset and a comment length of 0.
            w.Write(0x06054b50); w.Write(0); w.Write((short)1); w.Write((short)1); w.Write(end - directory); w.Write(directory); w.Write((short)0);
            return zip.ToArray();
        }

        [Fact]
        public void AssemblyInZipOpensWithSameBytes()
        {
            string folder = NewFolder();
            string deflated = Path.Combine(folder, "app.xap");
            string stored = Path.Combine(folder, "stored.zip");
            File.WriteAllBytes(deflated, DeflatedZip());
            File.WriteAllBytes(stored, StoredZip("Test.dll", Assembly));

            // As FrmOpenZippedAssembly: accept the dropped file, list its assemblies, extract the selected ones.
            Assert.True(AssemblyFileChecker.IsAssemblyFileName(deflated));
            // The "bin/" folder entry is expected to be left out of the listing, while the empty
            // file is kept.
            Assert.Equal(new[] { "bin/Test.dll", "Empty.exe" }, IOHelper.FileNamesInZip(deflated).ToArray());
            var files = IOHelper.ExtractFilesFromZip(deflated, Path.Combine(folder, "out"), "bin/Test.dll", "Empty.exe");
            // The extracted paths are checked in the same order the names were passed.
            Assert.Equal(Assembly, File.ReadAllBytes(files[0]));
            Assert.Empty(File.ReadAllBytes(files[1]));

            Assert.Equal(new[] { "Test.dll" }, IOHelper.FileNamesInZip(stored).ToArray());
            files = IOHelper.ExtractFilesFromZip(stored, Path.Combine(folder, "stored"), "Test.dll");
            Assert.Equal(Assembly, File.ReadAllBytes(files[0]));
        }

        [Fact]
        public void CorruptArchiveRaisesZipErrors()
        {
            string folder = NewFolder();
            string notZip = Path.Combine(folder, "not.zip");
            File.WriteAllBytes(notZip, Assembly);
            Assert.False(AssemblyFileChecker.IsAssemblyFileName(notZip));
            Assert.Throws<BadReadException>(() => IOHelper.FileNamesInZip(notZip));

            // Damaged deflate data: a bad code, or output that fails the CRC.
            byte[] deflated = DeflatedZip();
            // The deflated entry's data starts after a 42-byte local header (30 fixed bytes plus
            // "bin/Test.dll"), so bytes 200 to 259 fall inside its compressed stream.
            for (int i = 200; i < 260; i++)
            {
                deflated[i] ^= 0x5a;
            }
            using (AssemblyFileChecker zip = AssemblyFileChecker.Read(new MemoryStream(deflated)))
            {
                Assert.ThrowsAny<ZipException>(() => zip.Extract("bin/Test.dll", new MemoryStream()));
            }

            // A changed stored byte is caught by the CRC.
            byte[] stored = StoredZip("Test.dll", Assembly);
            // The stored header is 38 bytes, so byte 1000 is payload; the headers still parse and
            // only the CRC check can notice the change.
            stored[1000] ^= 1;
            using (AssemblyFileChecker zip = AssemblyFileChecker.Read(new MemoryStream(stored)))
            {
                Assert.Throws<BadCrcException>(() => zip.Extract("Test.dll", new MemoryStream()));
            }
        }
    }
}
