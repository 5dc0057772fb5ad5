/*
 * Reads the metadata stream directory and loads each known stream. The constructor expects the
 * reader to be positioned at the stream count. It reads every header first, then seeks to each
 * stream at baseOffset plus the header's offset. The tables stream is kept as a
 * MetadataTableStream and the other known heaps as raw byte arrays. The getters return what was
 * found, or null for a heap the module lacks.
 */
namespace Reflector.Metadata
{
	using System;
	using System.IO;

	internal sealed class MetadataStreamsReader
	{
		public MetadataStreamsReader(BinaryReader reader, int baseOffset)
		{
			int count = reader.ReadUInt16();
			StreamHeader[] headers = new StreamHeader[count];


			// All headers are parsed before any seek, because the seeks below move the reader away
			// from the header list.
			for (int i = 0; i < headers.Length; i++)
			{
				headers[i] = new StreamHeader(reader);
			}

			for (int i = 0; i < headers.Length; i++)
			{
				StreamHeader header = headers[i];
				// Example: a baseOffset of 0x200 and a header offset of 0x6C put the reader at
				// 0x26C.
				reader.BaseStream.Position = baseOffset + header.Offset;

				switch (header.Name)
				{
					// Both table stream names share one slot, so a module carrying both is
					// rejected. The flag records whether the "#-" form was the one found.
					case "#-":
					case "#~":
						if (m_tablesHeap != null)
							throw new InvalidOperationException("Module contains multiple table heaps.");
						m_isCompressed = header.Name == "#-";
						m_tablesHeap = new MetadataTableStream(reader);
						break;

					case "#Strings":
						if (m_stringsHeap != null)
							throw new InvalidOperationException("Module contains multiple #Strings heaps.");
						m_stringsHeap = reader.ReadBytes(header.Length);
						break;

					// The #US stream is kept in m_blobsHeap and returned by GetUserStringsHeap;
					// #Blob goes to m_metadataHeap and is returned by GetBlobHeap.
					case "#US":
						if (m_blobsHeap != null)
							throw new InvalidOperationException("Module contains multiple #US heaps.");
						m_blobsHeap = reader.ReadBytes(header.Length);
						break;

					case "#GUID":
						if (m_guidsHeap != null)
							throw new InvalidOperationException("Module contains multiple #GUID heaps.");
						m_guidsHeap = reader.ReadBytes(header.Length);
						break;

					case "#Blob":
						if (m_metadataHeap != null)
							throw new InvalidOperationException("Module contains multiple #Blob heaps.");
						m_metadataHeap = reader.ReadBytes(header.Length);
						break;

					// Streams with unknown names are read past and discarded.
					default:
						reader.ReadBytes(header.Length);
						break;
				}
			}
		}

		/// <summary>
		/// True when the tables came from a "#-" stream.
		/// </summary>
		public bool IsUncompressed()
		{
			return m_isCompressed;
		}

		public MetadataTableStream GetTableHeap()
		{
			return m_tablesHeap;
		}

		public byte[] GetStringsHeap()
		{
			return m_stringsHeap;
		}

		public byte[] GetUserStringsHeap()
		{
			return m_blobsHeap;
		}

		public byte[] GetGuidHeap()
		{
			return m_guidsHeap;
		}

		public byte[] GetBlobHeap()
		{
			return m_metadataHeap;
		}

		
		// fields
		private MetadataTableStream m_tablesHeap;
		private byte[] m_metadataHeap;
		private byte[] m_stringsHeap;
		private byte[] m_blobsHeap;
		private byte[] m_guidsHeap;
		private bool m_isCompressed;
	}
}
