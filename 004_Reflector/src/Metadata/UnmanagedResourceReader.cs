/*
 * Reads and writes a Win32 resource directory, a three-level tree keyed by type, then name, then
 * language, whose leaves point at data entries. The reading constructor walks the directories from
 * the reader's current position and turns each leaf into an IUnmanagedResource carrying type,
 * name, language, code page and bytes; the other constructor copies an existing collection. Write
 * sorts the resources, lays out their bytes and name strings in one buffer, builds a
 * ResourceDirectoryNode tree from them, and emits the directories and data entries ahead of that
 * buffer.
 */
namespace Reflector.Metadata
{
    using Reflector.CodeModel;
    using Reflector.CodeModel.Memory;
    using Reflector.Metadata;
    using System;
    using System.Collections;
    using System.Collections.Specialized;
    using System.IO;

    internal sealed class UnmanagedResourceReader
    {
        private IUnmanagedResourceCollection resources;

        public UnmanagedResourceReader(IUnmanagedResourceCollection resources)
        {
            // The collection is new, so later adds here do not change the caller's collection,
            // though the resource objects themselves are shared.
            this.resources = new UnmanagedResourceCollection();
            this.resources.AddRange(resources);
        }

        public UnmanagedResourceReader(BlobReader reader, SectionCollection sections)
        {
            this.resources = new UnmanagedResourceCollection();
            // Marks the start of the resource directory; every name and entry offset read below is
            // added to it.
            int position = reader.Position;
            int num2 = ReadDirectoryEntryCount(reader);
            for (int i = 0; i < num2; i++)
            {
                int num4 = reader.ReadInt32();
                // An identifier with the high bit set is a name: its low 31 bits give the offset
                // of a count-prefixed string, so 0x80000040 reads the name at position + 0x40.
                // Otherwise the int itself is the identifier, boxed as object.
                object obj2 = (num4 < 0) ? ReadResourceName(reader, position + (num4 & 0x7fffffff)) : ((object) num4);
                int num5 = reader.ReadInt32();
                // A non-negative second word is a data entry offset, so this type has no name
                // level, and the resource gets a null name and language 0.
                if (num5 >= 0)
                {
                    IUnmanagedResource resource = ReadResource(reader, sections, position + num5, obj2, null, 0);
                    this.UnmanagedResources.Add(resource);
                }
                else
                {
                    // The subdirectory is read out of line, so the position just past this entry
                    // is saved and restored after the inner loop for the next type entry to be
                    // read.
                    int num6 = reader.Position;
                    reader.Position = position + (num5 & 0x7fffffff);
                    int num7 = ReadDirectoryEntryCount(reader);
                    for (int j = 0; j < num7; j++)
                    {
                        int num9 = reader.ReadInt32();
                        object obj3 = (num9 < 0) ? ReadResourceName(reader, position + (num9 & 0x7fffffff)) : ((object) num9);
                        num5 = reader.ReadInt32();
                        if (num5 >= 0)
                        {
                            // A data entry directly under a name gets language 0.
                            IUnmanagedResource resource2 = ReadResource(reader, sections, position + num5, obj2, obj3, 0);
                            this.UnmanagedResources.Add(resource2);
                        }
                        else
                        {
                            int num10 = reader.Position;
                            reader.Position = position + (num5 & 0x7fffffff);
                            int num11 = ReadDirectoryEntryCount(reader);
                            for (int k = 0; k < num11; k++)
                            {
                                // At the third level, every entry is taken as a language ID
                                // followed by a data entry offset.
                                int num13 = reader.ReadInt32();
                                num5 = reader.ReadInt32();
                                IUnmanagedResource resource3 = ReadResource(reader, sections, position + num5, obj2, obj3, num13);
                                this.UnmanagedResources.Add(resource3);
                            }
                            reader.Position = num10;
                        }
                    }
                    reader.Position = num6;
                }
            }
        }

        /// <summary>
        /// Skips the 12 bytes of characteristics, time stamp and version, then returns the named
        /// count plus the ID count, leaving the reader at the first 8-byte entry. Example: 1 named
        /// and 3 ID entries give 4.
        /// </summary>
        private static int ReadDirectoryEntryCount(BlobReader reader)
        {
            reader.ReadInt32();
            reader.ReadInt32();
            reader.ReadInt32();
            int num = reader.ReadUInt16();
            int num2 = reader.ReadUInt16();
            return (num + num2);
        }

        /// <summary>
        /// Jumps to offset, reads a 16-bit count and that many chars, then returns to the caller's
        /// position so directory scanning resumes where it left off. A count of 0 gives an empty
        /// string.
        /// </summary>
        private static string ReadResourceName(BlobReader reader, int offset)
        {
            int position = reader.Position;
            reader.Position = offset;
            int num2 = reader.ReadUInt16();
            char[] chArray = new char[num2];
            for (int i = 0; i < num2; i++)
            {
                chArray[i] = reader.ReadChar();
            }
            reader.Position = position;
            return new string(chArray, 0, num2);
        }

        private static IUnmanagedResource ReadResource(BlobReader reader, SectionCollection sections, int offset, object type, object name, int language)
        {
            IUnmanagedResource resource = new UnmanagedResource();
            resource.Name = name;
            resource.Type = type;
            resource.Language = language;
            // Saved so that the directory loop calling in can continue reading its entries after
            // the data is fetched.
            int position = reader.Position;
            reader.Position = offset;
            // Data entry layout is address, size, then code page. The address is turned into a
            // read position by sections.GetFileOffset.
            uint num2 = reader.ReadUInt32();
            int count = reader.ReadInt32();
            resource.CodePage = reader.ReadInt32();
            reader.Position = sections.GetFileOffset(num2);
            resource.Value = reader.ReadBytes(count);
            reader.Position = position;
            return resource;
        }

        /// <summary>
        /// Pads with zero bytes up to the next multiple of alignment. Example: position 13 with
        /// alignment 8 writes 3 bytes to reach 16; an aligned position writes nothing.
        /// </summary>
        private static void Align(ByteWriter writer, int alignment)
        {
            while ((writer.Position % alignment) != 0)
            {
                writer.WriteByte(0);
            }
        }

        /// <summary>
        /// Mirrors ReadResourceName: a 16-bit length, then the chars, then padding to 8 bytes so
        /// the next string or blob stays aligned.
        /// </summary>
        private static void WriteResourceName(ByteWriter writer, string name)
        {
            char[] chArray = name.ToCharArray();
            writer.WriteUInt16((ushort) chArray.Length);
            for (int i = 0; i < chArray.Length; i++)
            {
                writer.WriteChar(chArray[i]);
            }
            Align(writer, 8);
        }

        /// <summary>
        /// Output order is directories, then one 16-byte data entry per resource, then the resource
        /// bytes and the name strings. Blob addresses are computed from baseAddress on that basis.
        /// </summary>
        public void Write(BinaryWriter output, uint baseAddress)
        {
            // The sort works on a copy, so the blob layout follows ResourceComparer order while
            // this.resources keeps its own order.
            IUnmanagedResource[] array = new IUnmanagedResource[this.resources.Count];
            this.resources.CopyTo(array, 0);
            Array.Sort(array, new ResourceComparer());
            ByteWriter writer = new ByteWriter();
            // Maps each resource object to the offset of its bytes in the blob buffer. Two
            // resources that compare equal make Hashtable.Add throw.
            IDictionary dictionary = new Hashtable();
            for (int i = 0; i < array.Length; i++)
            {
                dictionary.Add(array[i], writer.Position);
                writer.WriteBytes(array[i].Value);
                // Each blob starts on an 8-byte boundary. Example: a 13-byte value at 0 puts the
                // next blob at 16.
                Align(writer, 8);
            }
            // Name string offsets count from the end of the directories, so they skip the data
            // entries. ResourceDirectoryNode.Write adds the size of the directories.
            IDictionary dictionary2 = new Hashtable();
            for (int j = 0; j < array.Length; j++)
            {
                dictionary2.Add(array[j], (array.Length * 0x10) + writer.Position);
                // An offset is recorded even for an int type; it is read only when the type key is
                // a string.
                string type = array[j].Type as string;
                if (type != null)
                {
                    WriteResourceName(writer, type);
                }
            }
            IDictionary dictionary3 = new Hashtable();
            for (int k = 0; k < array.Length; k++)
            {
                dictionary3.Add(array[k], (array.Length * 0x10) + writer.Position);
                string name = array[k].Name as string;
                if (name != null)
                {
                    WriteResourceName(writer, name);
                }
            }
            // The root is level 0, and the tree is filled from this.resources in stored order, so
            // directory entries appear in the order their keys first occur, while blobs follow the
            // sorted order.
            ResourceDirectoryNode data = new ResourceDirectoryNode(0);
            for (int m = 0; m < this.resources.Count; m++)
            {
                data.AddResource(this.resources[m], (int) dictionary[this.resources[m]], (int) dictionary2[this.resources[m]], (int) dictionary3[this.resources[m]]);
            }
            // The data entries, 16 bytes per resource, sit between the directories and the blob
            // buffer. Adding their size here, with the directory size added inside
            // ResourceDirectoryNode.Write, makes each written address equal baseAddress plus the
            // blob's place in the final output, given one data entry per resource.
            baseAddress += (uint) (array.Length * 0x10);
            ByteWriter writer2 = new ByteWriter();
            data.Write(writer2, baseAddress);
            // Directories and data entries go out first, then the blob buffer, matching the
            // offsets computed above.
            writer2.WriteTo(output.BaseStream);
            writer.WriteTo(output.BaseStream);
        }

        public IUnmanagedResourceCollection UnmanagedResources =>
            this.resources;

        /// <summary>
        /// One directory table of the tree being written: level 0 is keyed by type, level 1 by
        /// name, and level 2 by language, where entries hold ResourceDataEntry leaves instead of
        /// child nodes. Entries stay in insertion order in a ListDictionary, and the header's named
        /// and ID counts are updated as entries are added.
        /// </summary>
        private sealed class ResourceDirectoryNode
        {
            private int level;
            private uint characteristics;
            private uint timeDateStamp;
            private uint version;
            private ushort namedEntryCount;
            private ushort idEntryCount;
            private ListDictionary entries;
            /// <summary>
            /// Set by the parent when this node is created, and used only when the parent writes
            /// this node's key as a string.
            /// </summary>
            private int nameOffset;

            public ResourceDirectoryNode(int level)
            {
                this.level = level;
                this.characteristics = 0;
                this.timeDateStamp = 0;
                this.version = 0;
                this.namedEntryCount = 0;
                this.idEntryCount = 0;
                this.entries = new ListDictionary();
            }

            /// <summary>
            /// Writes 16 bytes: three 32-bit words, here always zero, then the two 16-bit entry
            /// counts. This matches the header part of Size.
            /// </summary>
            private void WriteHeader(ByteWriter writer)
            {
                writer.WriteUInt32(this.characteristics);
                writer.WriteUInt32(this.timeDateStamp);
                writer.WriteUInt32(this.version);
                writer.WriteUInt16(this.namedEntryCount);
                writer.WriteUInt16(this.idEntryCount);
            }

            /// <summary>
            /// Collects this node and every descendant whose level equals depth, parents before
            /// children and siblings in entry order. Write relies on this order matching the order
            /// in which child pointers are written.
            /// </summary>
            private UnmanagedResourceReader.ResourceDirectoryNode[] GetNodesAtLevel(int depth)
            {
                ArrayList items = new ArrayList();
                if (this.level == depth)
                {
                    items.Add(this);
                }
                foreach (DictionaryEntry entry in this.entries)
                {
                    UnmanagedResourceReader.ResourceDirectoryNode nd = entry.Value as UnmanagedResourceReader.ResourceDirectoryNode;
                    if (nd != null)
                    {
                        items.AddRange(nd.GetNodesAtLevel(depth));
                    }
                }
                UnmanagedResourceReader.ResourceDirectoryNode[] array = new UnmanagedResourceReader.ResourceDirectoryNode[items.Count];
                items.CopyTo(array, 0);
                return array;
            }

            /// <summary>
            /// Descends one level per call until level 2 stores the leaf. A repeated language under
            /// the same type and name makes ListDictionary.Add throw ArgumentException.
            /// </summary>
            public void AddResource(IUnmanagedResource resource, int offset, int typeOffset, int nameOffset)
            {
                object key = null;
                if (this.level == 0)
                {
                    key = resource.Type;
                    this.GetOrAddChild(key, typeOffset).AddResource(resource, offset, typeOffset, nameOffset);
                }
                else if (this.level != 1)
                {
                    if (this.level == 2)
                    {
                        key = resource.Language;
                        this.entries.Add(key, new UnmanagedResourceReader.ResourceDataEntry(offset, resource.Value.Length, resource.CodePage));
                        // Language keys are ints, so only the ID count grows here.
                        this.idEntryCount += 1;
                    }
                }
                else
                {
                    key = resource.Name;
                    this.GetOrAddChild(key, nameOffset).AddResource(resource, offset, typeOffset, nameOffset);
                }
            }

            /// <summary>
            /// Reuses a child only for a key of the same kind (int or string) and equal value. A
            /// new int key counts as an ID entry and a new string key as a named entry, whose name
            /// string is at nameOffset.
            /// </summary>
            private UnmanagedResourceReader.ResourceDirectoryNode GetOrAddChild(object key, int nameOffset)
            {
                foreach (DictionaryEntry entry in this.entries)
                {
                    if (((key is int) && (entry.Key is int)) && key.Equals(entry.Key))
                    {
                        return (UnmanagedResourceReader.ResourceDirectoryNode) entry.Value;
                    }
                    if (((key is string) && (entry.Key is string)) && key.Equals(entry.Key))
                    {
                        return (UnmanagedResourceReader.ResourceDirectoryNode) entry.Value;
                    }
                }
                // A key that is neither int nor string counts in neither field, and a null key
                // makes ListDictionary.Add throw ArgumentNullException.
                if (key is int)
                {
                    this.idEntryCount += 1;
                }
                if (key is string)
                {
                    this.namedEntryCount += 1;
                }
                UnmanagedResourceReader.ResourceDirectoryNode nd = new UnmanagedResourceReader.ResourceDirectoryNode(this.level + 1);
                nd.nameOffset = nameOffset;
                this.entries.Add(key, nd);
                return nd;
            }

            /// <summary>
            /// Writes the tree breadth-first, one level at a time, each table directly after the
            /// last. Example: a root with 2 types, each holding 1 name with 1 language, needs 32 +
            /// 48 + 48 = 128 bytes, so data entries start at 128.
            /// </summary>
            public void Write(ByteWriter writer, uint baseAddress)
            {
                int num = 0;
                int size = 0;
                for (int i = 0; i < 3; i++)
                {
                    UnmanagedResourceReader.ResourceDirectoryNode[] nds = this.GetNodesAtLevel(i);
                    foreach (UnmanagedResourceReader.ResourceDirectoryNode nd in nds)
                    {
                        size += nd.Size;
                    }
                }
                // The next free data entry slot, starting right after all directories. baseAddress
                // gains the same amount so blob addresses skip the directories.
                int num5 = size;
                baseAddress += (uint) num5;
                for (int j = 0; j < 3; j++)
                {
                    UnmanagedResourceReader.ResourceDirectoryNode[] nds2 = this.GetNodesAtLevel(j);
                    foreach (UnmanagedResourceReader.ResourceDirectoryNode nd2 in nds2)
                    {
                        // After this loop, num is the end of level j, which is where level j+1's
                        // tables begin. Example from above: after level 0, num is 32, so the
                        // root's child pointers are 0x80000020, then 0x80000038.
                        num += nd2.Size;
                    }
                    int num7 = num;
                    foreach (UnmanagedResourceReader.ResourceDirectoryNode nd3 in nds2)
                    {
                        nd3.WriteHeader(writer);
                        foreach (DictionaryEntry entry in nd3.entries)
                        {
                            // A string key is written as the high bit plus the section offset of its
                            // name string, which lies past the directories.
                            writer.WriteUInt32((entry.Key is string) ? ((uint) ((size + ((UnmanagedResourceReader.ResourceDirectoryNode) entry.Value).nameOffset) | -2147483648)) : ((uint) ((int) entry.Key)));
                            UnmanagedResourceReader.ResourceDirectoryNode nd4 = entry.Value as UnmanagedResourceReader.ResourceDirectoryNode;
                            if (nd4 != null)
                            {
                                // The high bit marks a subdirectory. Because children are laid out
                                // in GetNodesAtLevel order, the running num7 lands on each child's
                                // table in turn.
                                writer.WriteUInt32((uint) (num7 | -2147483648));
                                num7 += nd4.Size;
                            }
                            UnmanagedResourceReader.ResourceDataEntry nd5 = entry.Value as UnmanagedResourceReader.ResourceDataEntry;
                            if (nd5 != null)
                            {
                                // A leaf entry holds the plain offset of its data entry slot. The
                                // 16-byte entry is then written at that slot, and the writer
                                // returns to the directory.
                                writer.WriteInt32(num5);
                                int position = writer.Position;
                                writer.Position = num5;
                                nd5.Write(writer, baseAddress);
                                num5 = writer.Position;
                                writer.Position = position;
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// A 16-byte header plus 8 bytes per entry, e.g. 3 entries give 40.
            /// </summary>
            public int Size =>
                (0x10 + (this.entries.Count * 8));
        }

        /// <summary>
        /// Leaf of the tree: the blob's offset within the blob buffer, its byte length and its code
        /// page. Write emits the address (offset plus baseAddress), size, code page and a zero
        /// word, 16 bytes in all.
        /// </summary>
        private sealed class ResourceDataEntry
        {
            private int offset;
            private int size;
            private int codePage;

            public ResourceDataEntry(int offset, int size, int codePage)
            {
                this.offset = offset;
                this.size = size;
                this.codePage = codePage;
            }

            public void Write(ByteWriter writer, uint baseAddress)
            {
                writer.WriteInt32(this.offset + ((int) baseAddress));
                writer.WriteInt32(this.size);
                writer.WriteInt32(this.codePage);
                writer.WriteInt32(0);
            }
        }

        /// <summary>
        /// Orders resources by name, then type, then language, then code page, which fixes the blob
        /// order in Write.
        /// </summary>
        private class ResourceComparer : IComparer
        {
            public int Compare(object x, object y)
            {
                IUnmanagedResource resource = (IUnmanagedResource) x;
                IUnmanagedResource resource2 = (IUnmanagedResource) y;
                int num = CompareIdentifiers(resource.Name, resource2.Name);
                if (num != 0)
                {
                    return num;
                }
                num = CompareIdentifiers(resource.Type, resource2.Type);
                if (num != 0)
                {
                    return num;
                }
                num = resource.Language.CompareTo(resource2.Language);
                if (num != 0)
                {
                    return num;
                }
                return resource.CodePage.CompareTo(resource2.CodePage);
            }

            /// <summary>
            /// Int identifiers sort before strings. Two ints, or two strings, use their own
            /// CompareTo, which is culture-sensitive for strings. Any other mix, including a null,
            /// throws NotSupportedException. Example: 5 against "ICON" gives -1.
            /// </summary>
            private static int CompareIdentifiers(object x, object y)
            {
                if (!(x is int) || !(y is int))
                {
                    if ((x is string) && (y is string))
                    {
                        return ((IComparable) x).CompareTo(y);
                    }
                    if ((x is int) && (y is string))
                    {
                        return -1;
                    }
                    if (!(x is string) || !(y is int))
                    {
                        throw new NotSupportedException();
                    }
                    return 1;
                }
                return ((IComparable) x).CompareTo(y);
            }
        }
    }
}
