/*
 * Static helpers that write archive and resource content to disk. Two overloads extract named
 * archive entries into a destination folder, creating subfolders as needed, and return the written
 * paths. Two more list the .dll and .exe entries of an archive. The resource methods write an
 * embedded resource's raw bytes, one stream item from a .resources blob, or the whole blob
 * converted to a .resx file. Each method opens and closes its own archive or reader, so the calls
 * need no particular order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Resources;
using Reflector.CodeModel;

namespace Reflector.PowerCommands.Common {
    public static class IOHelper {
        public static string CreateLocalReflectorSubDirectory(string subdirectoryName) {
            // Example: subdirectoryName Plugins gives the Documents folder plus Reflector\Plugins.
            // CreateDirectory does nothing when the folder already exists, so repeated calls
            // return the same path without error.
            string destinationPath = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Reflector"), subdirectoryName);
            Directory.CreateDirectory(destinationPath);

            return destinationPath;
        }

        public static List<string> ExtractFilesFromZip(string destinationPath, List<string> fileNames, Stream resourceStream) {
            var extractFile = new List<string>();

            // Entry names may contain folders; each name is combined with destinationPath, and its
            // directory is created before the file. File.Create overwrites any existing file.
            using (Reflector.NS032.AssemblyFileChecker zip = Reflector.NS032.AssemblyFileChecker.Read(resourceStream)) {
                for (int i = 0; i < fileNames.Count; i++) {
                    string destinationFile = Path.Combine(destinationPath, fileNames[i]);

                    Directory.CreateDirectory(Path.GetDirectoryName(destinationFile));
                    using (FileStream stream = File.Create(destinationFile)) {
                        // The name is passed to Extract as given, so it must match the entry name
                        // stored in the archive.
                        zip.Extract(fileNames[i], stream);
                    }

                    // A path is recorded only after its file is written. If an extraction throws,
                    // the files written earlier stay on disk and no list is returned.
                    extractFile.Add(destinationFile);
                }
            }

            return extractFile;
        }

        public static List<string> ExtractFilesFromZip(string zipFilePath, string destinationPath, params string[] fileNames) {
            List<string> extractFile = new List<string>();

            // Same steps as the stream overload, but the archive is opened from a file path
            // through the constructor.
            using (Reflector.NS032.AssemblyFileChecker zip = new Reflector.NS032.AssemblyFileChecker(zipFilePath)) {
                for (int i = 0; i < fileNames.Length; i++) {
                    string destinationFile = Path.Combine(destinationPath, fileNames[i]);
                    Directory.CreateDirectory(Path.GetDirectoryName(destinationFile));

                    using (FileStream stream = File.Create(destinationFile)) {
                        zip.Extract(fileNames[i], stream);
                    }

                    extractFile.Add(destinationFile);
                }
            }

            return extractFile;
        }

        public static IEnumerable<string> FileNamesInZip(Stream stream) {
            var fileNames = new List<string>();

            using (Reflector.NS032.AssemblyFileChecker zip = Reflector.NS032.AssemblyFileChecker.Read(stream)) {
                foreach (Reflector.NS032.ArchiveEntry zipEntry in zip) {
                    // Only file entries count, and the extension is lower-cased before the check.
                    // So App.DLL is listed, while readme.txt and folder entries are skipped.
                    if (!zipEntry.IsDirectory()) {
                        switch (Path.GetExtension(zipEntry.GetFileName()).ToLower()) {
                            case ".dll":
                            case ".exe":
                                fileNames.Add(zipEntry.GetFileName());
                                break;
                        }
                    }
                }
            }

            return fileNames;
        }

        public static IEnumerable<string> FileNamesInZip(string zipFilePath) {
            var fileNames = new List<string>();

            // File-path counterpart of the stream overload, opened with Read(string).
            using (Reflector.NS032.AssemblyFileChecker zip = Reflector.NS032.AssemblyFileChecker.Read(zipFilePath)) {
                foreach (Reflector.NS032.ArchiveEntry zipEntry in zip) {
                    if (!zipEntry.IsDirectory()) {
                        switch (Path.GetExtension(zipEntry.GetFileName()).ToLower()) {
                            case ".dll":
                            case ".exe":
                                fileNames.Add(zipEntry.GetFileName());
                                break;
                        }
                    }
                }
            }

            return fileNames as IEnumerable<string>;
        }

        public static void SaveEmbeddedStreamResource(string resourceKey, string filePath, IEmbeddedResource resource) {
            // resource.Value is parsed as a .resources blob. The output file is created or
            // truncated before any match is known, so a key that is missing, or that holds no
            // stream, leaves an empty file.
            using (MemoryStream ms = new MemoryStream(resource.Value)) {
                BinaryWriter writer = new BinaryWriter(new FileStream(filePath, FileMode.Create, FileAccess.ReadWrite));
                ResourceReader reader = new ResourceReader(ms);
                try {
                    IDictionaryEnumerator resEnum = reader.GetEnumerator();

                    // The first matching key that holds a stream is written; a match of another
                    // type is skipped and the scan goes on.
                    while (resEnum.MoveNext())
                        if (resEnum.Key.ToString() == resourceKey) {
                            string typename;
                            byte[] bytes;
                            reader.GetResourceData(resEnum.Key.ToString(), out typename, out bytes);
                            if (typename == "ResourceTypeCode.Stream") {
                                // Stream data arrives as a 4-byte length followed by the bytes, so
                                // the payload starts at offset 4. Example: a length of 3 copies
                                // bytes 4 to 6.
                                int size = BitConverter.ToInt32(bytes, 0);
                                byte[] stream_array = new byte[size];
                                Array.Copy(bytes, 4, stream_array, 0, size);
                                writer.Write(stream_array);
                                // return still runs the finally block, so the reader and writer
                                // are closed on this path too.
                                return;
                            }
                        }
                }
                finally {
                    // Both are closed even when reading throws, and the outer using then disposes
                    // the memory stream.
                    reader.Close();
                    writer.Close();
                }
            }
        }

        public static void SaveResource(string fileName, IEmbeddedResource image) {
            using (FileStream stream = new FileStream(fileName, FileMode.Create, FileAccess.Write)) {
                // The whole byte array is written in one call, and FileMode.Create overwrites any
                // existing file.
                stream.Write(image.Value, 0, image.Value.Length);
            }
        }

        public static void SaveResourceAsResx(string fileName, IEmbeddedResource resource) {
            using (MemoryStream rs = new MemoryStream(resource.Value)) {
                ResourceReader reader = new ResourceReader(rs);
                ResXResourceWriter writer = new ResXResourceWriter(fileName);
                try {
                    IDictionaryEnumerator resEnum = reader.GetEnumerator();
                    while (resEnum.MoveNext()) {
                        string typename;
                        byte[] bytes;
                        reader.GetResourceData(resEnum.Key.ToString(), out typename, out bytes);
                        // Stream items lose their 4-byte length prefix and are added again as a
                        // MemoryStream. Every other item is added with the value the enumerator
                        // read back.
                        if (typename == "ResourceTypeCode.Stream") {
                            int size = BitConverter.ToInt32(bytes, 0);
                            byte[] stream_array = new byte[size];
                            Array.Copy(bytes, 4, stream_array, 0, size);
                            Stream str = new MemoryStream(stream_array);
                            writer.AddResource(resEnum.Key.ToString(), str);
                        }
                        else
                            writer.AddResource(resEnum.Key.ToString(), resEnum.Value);
                    }

                    // Generate writes all resources added so far into the .resx file; Close then
                    // releases the file.
                    writer.Generate();
                }
                finally {
                    reader.Close();
                    writer.Close();
                }
            }
        }
    }
}
