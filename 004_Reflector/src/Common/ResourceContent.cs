/*
 * Returns the bytes of a module resource. An embedded resource yields its stored value. A file
 * resource is read from a file located relative to the module's location, either whole or as a
 * length-prefixed block.
 */
using System;
using System.IO;

using Reflector.CodeModel;

namespace Reflector.Common
{
    internal sealed class ResourceContent
    {
        private IResource resource;

        public ResourceContent(IResource res) {
            resource = res;
        }

        public byte[] Value {
            get {
                byte[] buffer1 = null;
                IEmbeddedResource er = resource as IEmbeddedResource;
                if (er != null) {
                    buffer1 = er.Value;
                }

                IFileResource fr = resource as IFileResource;
                if (fr != null) {
                    // The resource location is joined to the module's directory before environment
                    // variables are expanded, so variable references in either part are resolved.
                    string text1 = Environment.ExpandEnvironmentVariables(Path.Combine(Path.GetDirectoryName(fr.Module.Location), fr.Location));
                    if (!File.Exists(text1)) {
                        // A missing file is not an error: the result is whatever the embedded
                        // check produced, which is null for a plain file resource.
                        return buffer1;
                    }
                    using (Stream stream1 = new FileStream(text1, FileMode.Open, FileAccess.Read)) {
                        // An offset of 0 means the whole file is the resource.
                        if (fr.Offset == 0) {
                            buffer1 = new byte[stream1.Length];
                            stream1.Read(buffer1, 0, buffer1.Length);
                            return buffer1;
                        }
                        // Otherwise a 32-bit length is read at Offset, in BinaryReader's
                        // little-endian order, and that many bytes after it are returned. Example:
                        // Offset 100 with a stored length of 16 returns bytes 104 to 119.
                        stream1.Position = fr.Offset;
                        BinaryReader reader1 = new BinaryReader(stream1);
                        int num1 = reader1.ReadInt32();
                        buffer1 = new byte[num1];
                        stream1.Read(buffer1, 0, num1);
                    }
                }
                return buffer1;
            }
        }
    }
}
