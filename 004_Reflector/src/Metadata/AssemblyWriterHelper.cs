/*
 * Turns each module of an assembly into an IL-only PE32 file. WriteModule first computes the RVA
 * of every block in .text from the sizes of the code, resources and metadata. It then writes the
 * headers and section table through WriteHeaders and WriteSectionHeader, and writes the sections
 * in the order they appear in the file. Pad fills up to each computed file offset and throws if
 * the bytes already written overran it, so every RVA worked out beforehand must match what is
 * written later.
 */
namespace Reflector.Metadata
{
	using System;
	using System.IO;
	using System.Text;
	using Reflector.CodeModel;

	/// <summary>
	/// Writes the modules of an assembly as IL-only PE32 images. MetadataWriter builds the
	/// metadata, the code stream and the managed resources of each module; this class lays them out
	/// in a .text section with the CLI header and the mscoree import, adds the unmanaged resources
	/// as .rsrc and the entry stub's fixup as .reloc.
	/// </summary>
	internal static class AssemblyWriterHelper
	{
		/// <summary>
		/// Offsets in the file are rounded to 0x200 and addresses in memory to 0x2000. The .text
		/// section therefore starts at RVA 0x2000 but at file offset 0x200.
		/// </summary>
		private const int FileAlignment = 0x200;
		private const int SectionAlignment = 0x2000;
		/// <summary>
		/// All headers must fit in 0x200 bytes. The DOS stub (0x80), signature (4), COFF header
		/// (20), optional header (224) and three 40-byte section headers add up to 496.
		/// </summary>
		private const int HeaderSize = 0x200;

		/// <summary>
		/// The first module goes to the given file; each further module goes beside it under its
		/// own name.
		/// </summary>
		public static void WriteAssembly(IAssembly assembly, string file)
		{
			for (int i = 0; i < assembly.Modules.Count; i++)
			{
				IModule module = assembly.Modules[i];
				// Later modules are placed in the directory of the full path of the given file,
				// under the module's own name.
				string path = (i == 0) ? file : Path.Combine(Path.GetDirectoryName(Path.GetFullPath(file)), module.Name);
				using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write))
				{
					// Only the first module keeps the assembly type; every other module is written
					// as a library.
					WriteModule(module, (i == 0) ? assembly.Type : AssemblyType.Library, stream);
				}
			}
		}

		private static void WriteModule(IModule module, AssemblyType type, Stream output)
		{
			// None is treated as a library: it gets the DLL flags, the DLL image base and
			// _CorDllMain.
			bool library = (type == AssemblyType.Library) || (type == AssemblyType.None);
			uint imageBase = library ? 0x10000000u : 0x400000u;
			MetadataWriter metadata = new MetadataWriter(module);
			byte[] code = metadata.GetCodeStream().ToArray();
			byte[] resources = metadata.GetResourceData().ToArray();

			// .text layout: IAT, CLI header, code, managed resources, metadata, import table, entry stub.
			int textRva = SectionAlignment;
			int iatRva = textRva;
			// The IAT is 8 bytes (one entry and a zero terminator), and the CLI header after it is
			// 72 bytes. With textRva 0x2000 this puts the CLI header at 0x2008 and the code at
			// 0x2050.
			int cliHeaderRva = iatRva + 8;
			int codeRva = cliHeaderRva + 72;
			// Example: 10 bytes of code end at 0x205A, and aligning to 8 puts the resources at
			// 0x2060.
			int resourcesRva = Align(codeRva + code.Length, 8);
			int metadataRva = Align(resourcesRva + resources.Length, 4);

			MemoryStream metadataStream = new MemoryStream();
			// Without a target runtime version the metadata root says v4.0.30319.
			string version = module.TargetRuntimeVersion ?? "v4.0.30319";
			// Adds one byte for the terminating zero, then rounds up to 4. "v4.0.30319" is 10
			// bytes, so it takes 11 and is stored in 12.
			byte[] versionBytes = new byte[Align(Encoding.UTF8.GetByteCount(version) + 1, 4)];
			Encoding.UTF8.GetBytes(version, 0, version.Length, versionBytes, 0);
			BinaryWriter metadataHeader = new BinaryWriter(metadataStream);
			// This header goes ahead of the tables in the same stream, and its length is passed on
			// so MetadataWriter knows where its own data begins. codeRva is passed as the address
			// the code stream will have in the image.
			metadataHeader.Write(0x424A5342);
			metadataHeader.Write((ushort) 1);
			metadataHeader.Write((ushort) 1);
			metadataHeader.Write(0);
			metadataHeader.Write(versionBytes.Length);
			metadataHeader.Write(versionBytes);
			metadataHeader.Write((ushort) 0);
			metadataHeader.Flush();
			metadata.Write(metadataStream, (int) metadataStream.Length, codeRva);
			byte[] metadataBytes = metadataStream.ToArray();

			// Import block: 40 bytes hold one import descriptor plus a zero descriptor, 8 hold the
			// lookup entry and its terminator, 14 hold a 2-byte hint plus the 12-byte entry name,
			// and 12 hold the DLL name.
			int importRva = Align(metadataRva + metadataBytes.Length, 4);
			int lookupRva = importRva + 40;
			int hintNameRva = lookupRva + 8;
			int dllNameRva = hintNameRva + 14;
			// The stub is two opcode bytes followed by a 4-byte address. Adding 2 after aligning
			// keeps that address 4-aligned, which is where the .reloc entry points.
			int stubRva = Align(dllNameRva + 12, 4) + 2;
			int textSize = stubRva + 6 - textRva;

			byte[] unmanaged = null;
			// .rsrc starts at the next 0x2000 boundary after .text; when there are no unmanaged
			// resources, .reloc takes that address instead.
			int rsrcRva = Align(textRva + textSize, SectionAlignment);
			if (module.UnmanagedResources.Count > 0)
			{
				MemoryStream rsrc = new MemoryStream();
				new UnmanagedResourceReader(module.UnmanagedResources).Write(new BinaryWriter(rsrc), (uint) rsrcRva);
				unmanaged = rsrc.ToArray();
			}
			int relocRva = (unmanaged != null) ? Align(rsrcRva + unmanaged.Length, SectionAlignment) : rsrcRva;
			int sectionCount = (unmanaged != null) ? 3 : 2;
			// .reloc is the last section, and its 12 bytes fit in one 0x2000 step.
			int imageSize = relocRva + SectionAlignment;

			BinaryWriter writer = new BinaryWriter(output);
			WriteHeaders(writer, module, library, imageBase, sectionCount, textSize, code.Length, unmanaged, imageSize, stubRva, importRva, rsrcRva, relocRva, iatRva, cliHeaderRva);

			// .text
			int textPointer = HeaderSize;
			// Every section header is written before Pad, so all of them have to fit in
			// HeaderSize.
			WriteSectionHeader(writer, ".text", textSize, textRva, textPointer, 0x60000020);
			int rsrcPointer = textPointer + Align(textSize, FileAlignment);
			if (unmanaged != null)
			{
				WriteSectionHeader(writer, ".rsrc", unmanaged.Length, rsrcRva, rsrcPointer, 0x40000040);
			}
			int relocPointer = rsrcPointer + ((unmanaged != null) ? Align(unmanaged.Length, FileAlignment) : 0);
			WriteSectionHeader(writer, ".reloc", 12, relocRva, relocPointer, 0x42000040);
			Pad(writer, textPointer);

			// The IAT holds the same contents as the lookup table: the hint/name RVA followed by a
			// zero terminator.
			writer.Write((uint) hintNameRva);
			writer.Write(0);
			CorHeader corHeader = new CorHeader();
			corHeader.GetMetadata().SetOffset((uint) metadataRva);
			corHeader.GetMetadata().SetSize(metadataBytes.Length);
			if (resources.Length > 0)
			{
				corHeader.Resources.SetOffset((uint) resourcesRva);
				corHeader.Resources.SetSize(resources.Length);
			}
			corHeader.SetEntryPointToken(metadata.GetEntryPointToken());
			// The code follows with no padding. The layout above holds only if exactly 72 bytes
			// are written here, as cliHeaderRva and codeRva assume.
			corHeader.Write(writer);
			writer.Write(code);
			// An RVA inside .text maps to file offset textPointer + (rva - textRva), because the
			// section starts at 0x200 in the file and at 0x2000 in memory.
			Pad(writer, textPointer + resourcesRva - textRva);
			writer.Write(resources);
			Pad(writer, textPointer + metadataRva - textRva);
			writer.Write(metadataBytes);
			Pad(writer, textPointer + importRva - textRva);
			writer.Write(lookupRva);
			writer.Write(0);
			writer.Write(0);
			writer.Write(dllNameRva);
			writer.Write(iatRva);
			writer.Write(new byte[20]);
			writer.Write(hintNameRva);
			writer.Write(0);
			writer.Write((ushort) 0);
			// Both names are 12 bytes including the zero, matching the 14-byte hint/name slot
			// reserved above.
			writer.Write(Encoding.ASCII.GetBytes(library ? "_CorDllMain\0" : "_CorExeMain\0"));
			writer.Write(Encoding.ASCII.GetBytes("mscoree.dll\0"));
			Pad(writer, textPointer + stubRva - textRva);
			writer.Write((ushort) 0x25FF);
			// This is an absolute address, imageBase plus the IAT's RVA. It is only correct at the
			// chosen base, which is why .reloc lists it.
			writer.Write((uint) (imageBase + iatRva));
			Pad(writer, rsrcPointer);

			if (unmanaged != null)
			{
				writer.Write(unmanaged);
				Pad(writer, relocPointer);
			}

			// .reloc: one block with the HIGHLOW fixup of the stub's jump address.
			int page = (stubRva + 2) & ~0xFFF;
			writer.Write(page);
			writer.Write(12);
			writer.Write((ushort) (0x3000 | ((stubRva + 2) - page)));
			writer.Write((ushort) 0);
			Pad(writer, relocPointer + FileAlignment);
			writer.Flush();
		}

		private static void WriteHeaders(BinaryWriter writer, IModule module, bool library, uint imageBase, int sectionCount, int textSize, int codeSize, byte[] unmanaged, int imageSize, int entryRva, int importRva, int rsrcRva, int relocRva, int iatRva, int cliHeaderRva)
		{
			// DOS header with e_lfanew at 0x3C pointing at the PE signature at 0x80.
			byte[] dos = new byte[0x80];
			dos[0] = 0x4D;
			dos[1] = 0x5A;
			dos[0x3C] = 0x80;
			writer.Write(dos);
			writer.Write(0x00004550);

			// COFF header
			writer.Write((ushort) 0x14C);
			writer.Write((ushort) sectionCount);
			// Seconds since 1970 in UTC, cast to int for the COFF timestamp.
			writer.Write((int) (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds);
			writer.Write(0);
			writer.Write(0);
			// 224 bytes: the 96 bytes of optional header fields written below plus 16 data
			// directories of 8 bytes each.
			writer.Write((ushort) 0xE0);
			// Libraries add 0x2000, the DLL bit, to the same base flags.
			writer.Write((ushort) (library ? 0x2102 : 0x0102));

			// PE32 optional header
			int initializedData = Align(12, FileAlignment) + ((unmanaged != null) ? Align(unmanaged.Length, FileAlignment) : 0);
			writer.Write((ushort) 0x10B);
			writer.Write((byte) 8);
			writer.Write((byte) 0);
			writer.Write(Align(textSize, FileAlignment));
			writer.Write(initializedData);
			writer.Write(0);
			writer.Write(entryRva);
			writer.Write(SectionAlignment);
			writer.Write(Align(SectionAlignment + textSize, SectionAlignment));
			writer.Write(imageBase);
			writer.Write(SectionAlignment);
			writer.Write(FileAlignment);
			writer.Write((ushort) 4);
			writer.Write((ushort) 0);
			writer.Write((ushort) 0);
			writer.Write((ushort) 0);
			writer.Write((ushort) 4);
			writer.Write((ushort) 0);
			writer.Write(0);
			writer.Write(imageSize);
			writer.Write(HeaderSize);
			writer.Write(0);
			// An Application assembly gets subsystem 2; any other type, or a module with no
			// assembly, gets 3.
			writer.Write((ushort) ((module.Assembly != null && module.Assembly.Type == AssemblyType.Application) ? 2 : 3));
			writer.Write((ushort) 0x8540);
			writer.Write(0x100000);
			writer.Write(0x1000);
			writer.Write(0x100000);
			writer.Write(0x1000);
			writer.Write(0);
			writer.Write(16);

			// Data directories: import, resource, base relocation, IAT and CLI header.
			int[] directories = new int[32];
			directories[2] = importRva;
			// 74 bytes: the descriptors, lookup table, hint/name and DLL name laid out in
			// WriteModule.
			directories[3] = 40 + 8 + 14 + 12;
			if (unmanaged != null)
			{
				directories[4] = rsrcRva;
				directories[5] = unmanaged.Length;
			}
			directories[10] = relocRva;
			directories[11] = 12;
			directories[24] = iatRva;
			directories[25] = 8;
			directories[28] = cliHeaderRva;
			directories[29] = 72;
			for (int i = 0; i < directories.Length; i++)
			{
				writer.Write(directories[i]);
			}
		}

		private static void WriteSectionHeader(BinaryWriter writer, string name, int virtualSize, int virtualAddress, int pointer, uint characteristics)
		{
			byte[] bytes = new byte[8];
			// The name is copied into 8 bytes that stay zero-padded; a name longer than 8
			// characters would make GetBytes throw.
			Encoding.ASCII.GetBytes(name, 0, name.Length, bytes, 0);
			writer.Write(bytes);
			writer.Write(virtualSize);
			writer.Write(virtualAddress);
			writer.Write(Align(virtualSize, FileAlignment));
			writer.Write(pointer);
			writer.Write(0);
			writer.Write(0);
			writer.Write((ushort) 0);
			writer.Write((ushort) 0);
			writer.Write(characteristics);
		}

		private static void Pad(BinaryWriter writer, int position)
		{
			// Flushing first makes BaseStream.Position count everything written so far.
			writer.Flush();
			long count = position - writer.BaseStream.Position;
			// A negative count means the bytes written ran past the offset planned for the next
			// block, so the layout would be inconsistent. Equal positions write nothing.
			if (count < 0)
			{
				throw new InvalidOperationException("Section layout overlaps.");
			}
			writer.Write(new byte[count]);
		}

		private static int Align(int value, int alignment)
		{
			// Rounds up to a multiple of the alignment: Align(11, 4) is 12, while Align(12, 4)
			// stays 12.
			return (value + alignment - 1) / alignment * alignment;
		}
	}
}
