using System;

namespace Reflector.NS033
{
	/// <summary>
	/// Decodes the blocks of raw deflate data (RFC 1951): block headers, stored blocks and the
	/// Huffman tables of fixed and dynamic blocks, whose codes InflateCodes then decodes. Output
	/// goes through the circular Window to the codec's output buffer. When input or output runs
	/// out it keeps its state, and the next Process call continues.
	/// </summary>
	internal sealed class InflateStream
	{
		private const int ModeType = 0;
		private const int ModeStoredLength = 1;
		private const int ModeStoredCheck = 2;
		private const int ModeStored = 3;
		private const int ModeTable = 4;
		private const int ModeBitLengths = 5;
		private const int ModeCodeLengths = 6;
		private const int ModeCodes = 7;
		private const int ModeDry = 8;
		private const int ModeDone = 9;
		private const int ModeBad = 10;

		private static readonly int[] LengthBase = new int[] { 3, 4, 5, 6, 7, 8, 9, 10, 11, 13, 15, 17, 19, 23, 27, 31, 35, 43, 51, 59, 67, 83, 99, 115, 131, 163, 195, 227, 258 };
		private static readonly int[] LengthExtra = new int[] { 0, 0, 0, 0, 0, 0, 0, 0, 1, 1, 1, 1, 2, 2, 2, 2, 3, 3, 3, 3, 4, 4, 4, 4, 5, 5, 5, 5, 0 };
		private static readonly int[] DistBase = new int[] { 1, 2, 3, 4, 5, 7, 9, 13, 17, 25, 33, 49, 65, 97, 129, 193, 257, 385, 513, 769, 1025, 1537, 2049, 3073, 4097, 6145, 8193, 12289, 16385, 24577 };
		private static readonly int[] DistExtra = new int[] { 0, 0, 0, 0, 1, 1, 2, 2, 3, 3, 4, 4, 5, 5, 6, 6, 7, 7, 8, 8, 9, 9, 10, 10, 11, 11, 12, 12, 13, 13 };
		private static readonly int[] CodeLengthOrder = new int[] { 16, 17, 18, 0, 8, 7, 9, 6, 10, 5, 11, 4, 12, 3, 13, 2, 14, 1, 15 };

		// Symbol kinds for BuildTable.
		private const int KindPlain = 0;
		private const int KindLiteral = 1;
		private const int KindDistance = 2;

		private static int[] fixedLiteralTree;
		private static int[] fixedDistTree;
		private static int fixedLiteralBits;
		private static int fixedDistBits;

		internal byte[] Window;

		/// <summary>
		/// The window size.
		/// </summary>
		internal int End;

		internal int ReadPos;

		internal int WritePos;

		internal int BitBuffer;

		internal int BitCount;

		internal InflateWindow Codec;

		private readonly InflateCodes codes = new InflateCodes();
		private int mode;
		private bool last;
		private int storedLeft;
		private int literalCount;
		private int distCount;
		private int codeLengthCount;
		private int index;
		private readonly int[] codeLengths = new int[19];
		private readonly int[] lengths = new int[286 + 30];
		private int[] codeLengthTree;
		private int codeLengthBits;

		internal InflateStream(InflateWindow codec, int windowBits)
		{
			this.Codec = codec;
			this.End = 1 << windowBits;
			this.Window = new byte[this.End];
		}

		internal int Process(int result)
		{
			while (true)
			{
				switch (this.mode)
				{
					case ModeType:
						if (!this.Need(3, ref result))
						{
							return this.Flush(result);
						}
						int header = this.Take(3);
						this.last = (header & 1) != 0;
						switch (header >> 1)
						{
							case 0:
								// A stored block starts at the next byte boundary.
								this.Take(this.BitCount & 7);
								this.mode = ModeStoredLength;
								break;
							case 1:
								if (fixedLiteralTree == null)
								{
									BuildFixedTrees();
								}
								this.codes.Init(fixedLiteralBits, fixedDistBits, fixedLiteralTree, 0, fixedDistTree, 0);
								this.mode = ModeCodes;
								break;
							case 2:
								this.mode = ModeTable;
								break;
							default:
								return this.Fail("invalid block type");
						}
						break;

					case ModeStoredLength:
						if (!this.Need(16, ref result))
						{
							return this.Flush(result);
						}
						this.storedLeft = this.Take(16);
						this.mode = ModeStoredCheck;
						break;

					case ModeStoredCheck:
						if (!this.Need(16, ref result))
						{
							return this.Flush(result);
						}
						if ((this.Take(16) ^ 0xffff) != this.storedLeft)
						{
							return this.Fail("invalid stored block lengths");
						}
						this.mode = this.storedLeft != 0 ? ModeStored : this.NextBlock();
						break;

					case ModeStored:
						if (this.Codec.AvailableIn == 0)
						{
							return this.Flush(result);
						}
						int space = this.MakeSpace(ref result);
						if (space == 0)
						{
							return this.Flush(result);
						}
						result = 0;
						int count = Math.Min(this.storedLeft, Math.Min(this.Codec.AvailableIn, space));
						Array.Copy(this.Codec.Input, this.Codec.NextIn, this.Window, this.WritePos, count);
						this.Codec.NextIn += count;
						this.Codec.AvailableIn -= count;
						this.Codec.TotalIn += count;
						this.WritePos += count;
						this.storedLeft -= count;
						if (this.storedLeft == 0)
						{
							this.mode = this.NextBlock();
						}
						break;

					case ModeTable:
						if (!this.Need(14, ref result))
						{
							return this.Flush(result);
						}
						int counts = this.Take(14);
						this.literalCount = 257 + (counts & 31);
						this.distCount = 1 + ((counts >> 5) & 31);
						this.codeLengthCount = 4 + (counts >> 10);
						if (this.literalCount > 286 || this.distCount > 30)
						{
							return this.Fail("too many length or distance symbols");
						}
						Array.Clear(this.codeLengths, 0, this.codeLengths.Length);
						this.index = 0;
						this.mode = ModeBitLengths;
						break;

					case ModeBitLengths:
						while (this.index < this.codeLengthCount)
						{
							if (!this.Need(3, ref result))
							{
								return this.Flush(result);
							}
							this.codeLengths[CodeLengthOrder[this.index++]] = this.Take(3);
						}
						this.codeLengthTree = BuildTable(this.codeLengths, 0, 19, 7, KindPlain, out this.codeLengthBits);
						if (this.codeLengthTree == null)
						{
							return this.Fail("invalid code lengths set");
						}
						this.index = 0;
						this.mode = ModeCodeLengths;
						break;

					case ModeCodeLengths:
						int total = this.literalCount + this.distCount;
						while (this.index < total)
						{
							if (!this.Need(this.codeLengthBits, ref result))
							{
								return this.Flush(result);
							}
							int entry = (this.BitBuffer & ((1 << this.codeLengthBits) - 1)) * 3;
							int bits = this.codeLengthTree[entry + 1];
							int symbol = this.codeLengthTree[entry + 2];
							if (this.codeLengthTree[entry] != 0)
							{
								return this.Fail("invalid code lengths set");
							}
							if (symbol < 16)
							{
								this.Take(bits);
								this.lengths[this.index++] = symbol;
								continue;
							}
							// 16 repeats the previous length 3-6 times, 17 and 18 give 3-10 and
							// 11-138 zeros.
							int extra = symbol == 18 ? 7 : symbol - 14;
							if (!this.Need(bits + extra, ref result))
							{
								return this.Flush(result);
							}
							this.Take(bits);
							int repeat = (symbol == 18 ? 11 : 3) + this.Take(extra);
							if (this.index + repeat > total || (symbol == 16 && this.index == 0))
							{
								return this.Fail("invalid bit length repeat");
							}
							int fill = symbol == 16 ? this.lengths[this.index - 1] : 0;
							while (repeat-- > 0)
							{
								this.lengths[this.index++] = fill;
							}
						}
						int literalBits;
						int distBits;
						int[] literalTree = BuildTable(this.lengths, 0, this.literalCount, 9, KindLiteral, out literalBits);
						int[] distTree = BuildTable(this.lengths, this.literalCount, this.distCount, 6, KindDistance, out distBits);
						if (literalTree == null || distTree == null)
						{
							return this.Fail("invalid literal/length or distance code lengths");
						}
						this.codes.Init(literalBits, distBits, literalTree, 0, distTree, 0);
						this.mode = ModeCodes;
						break;

					case ModeCodes:
						result = this.codes.Process(this, result);
						if (result != 1)
						{
							if (result == -3)
							{
								this.mode = ModeBad;
							}
							return this.Flush(result);
						}
						result = 0;
						this.mode = this.NextBlock();
						break;

					case ModeDry:
						// After the last block, all of the window is handed out before the end is
						// reported.
						result = this.Flush(result);
						if (this.ReadPos != this.WritePos)
						{
							return result;
						}
						this.mode = ModeDone;
						break;

					case ModeDone:
						return this.Flush(1);

					default:
						return this.Flush(-3);
				}
			}
		}

		/// <summary>
		/// Copies the decoded bytes between ReadPos and WritePos to the codec's output, as far as
		/// it has room, wrapping at the window end. -5 (no progress) becomes 0 when bytes move.
		/// </summary>
		internal int Flush(int result)
		{
			for (int pass = 0; pass < 2; pass++)
			{
				int count = (this.ReadPos <= this.WritePos ? this.WritePos : this.End) - this.ReadPos;
				count = Math.Min(count, this.Codec.AvailableOut);
				if (count != 0 && result == -5)
				{
					result = 0;
				}
				Array.Copy(this.Window, this.ReadPos, this.Codec.OutputBuffer, this.Codec.NextOut, count);
				this.Codec.NextOut += count;
				this.Codec.AvailableOut -= count;
				this.Codec.TotalOut += count;
				this.ReadPos += count;
				if (this.ReadPos != this.End)
				{
					break;
				}
				this.ReadPos = 0;
				if (this.WritePos == this.End)
				{
					this.WritePos = 0;
				}
			}
			return result;
		}

		private int NextBlock()
		{
			return this.last ? ModeDry : ModeType;
		}

		private int Fail(string message)
		{
			this.mode = ModeBad;
			this.Codec.Message = message;
			return this.Flush(-3);
		}

		/// <summary>
		/// Bytes enter the bit buffer low bits first. Returns false when the input runs out first.
		/// </summary>
		private bool Need(int bits, ref int result)
		{
			while (this.BitCount < bits)
			{
				if (this.Codec.AvailableIn == 0)
				{
					return false;
				}
				result = 0;
				this.Codec.AvailableIn--;
				this.Codec.TotalIn++;
				this.BitBuffer |= (this.Codec.Input[this.Codec.NextIn++] & 255) << this.BitCount;
				this.BitCount += 8;
			}
			return true;
		}

		private int Take(int bits)
		{
			int value = this.BitBuffer & ((1 << bits) - 1);
			this.BitBuffer = InflateUtil.ShiftRight(this.BitBuffer, bits);
			this.BitCount -= bits;
			return value;
		}

		/// <summary>
		/// The contiguous free room at WritePos, flushing and wrapping to the window start when
		/// there is none. One byte behind the reader stays free, so a full window never looks
		/// empty.
		/// </summary>
		private int MakeSpace(ref int result)
		{
			for (int pass = 0; pass < 2; pass++)
			{
				if (this.WritePos == this.End && this.ReadPos != 0)
				{
					this.WritePos = 0;
				}
				int space = this.WritePos < this.ReadPos ? this.ReadPos - this.WritePos - 1 : this.End - this.WritePos;
				if (space != 0 || pass == 1)
				{
					return space;
				}
				result = this.Flush(result);
			}
			return 0;
		}

		private static void BuildFixedTrees()
		{
			int[] fixedLengths = new int[288 + 32];
			for (int i = 0; i < fixedLengths.Length; i++)
			{
				fixedLengths[i] = i < 144 ? 8 : i < 256 ? 9 : i < 280 ? 7 : i < 288 ? 8 : 5;
			}
			fixedDistTree = BuildTable(fixedLengths, 288, 32, 5, KindDistance, out fixedDistBits);
			fixedLiteralTree = BuildTable(fixedLengths, 0, 288, 9, KindLiteral, out fixedLiteralBits);
		}

		/// <summary>
		/// Builds the decoding table of a canonical Huffman code in the layout InflateCodes reads:
		/// triples (op, bits, value), indexed by the next input bits. Codes longer than the root
		/// bits go through a link entry (op = the subtable's index bits, value = the subtable's
		/// start relative to the link entry). op 0 is a literal, 16 + extra bits a length or
		/// distance base, 96 the end of the block, 64 an unused code. Returns null for an
		/// over-subscribed set of lengths.
		/// </summary>
		private static int[] BuildTable(int[] lengths, int start, int count, int rootBits, int kind, out int root)
		{
			int[] lengthCount = new int[16];
			int maxLength = 0;
			for (int i = 0; i < count; i++)
			{
				lengthCount[lengths[start + i]]++;
				maxLength = Math.Max(maxLength, lengths[start + i]);
			}
			int[] nextCode = new int[16];
			int left = 1;
			for (int length = 1; length < 16; length++)
			{
				left = (left << 1) - lengthCount[length];
				if (left < 0)
				{
					root = 0;
					return null;
				}
				nextCode[length] = (nextCode[length - 1] + (length == 1 ? 0 : lengthCount[length - 1])) << 1;
			}

			// Deflate sends codes from their top bit down, and the bit buffer fills from the low
			// bit, so the tables are indexed by the bit-reversed codes.
			root = Math.Min(rootBits, maxLength);
			int rootSize = 1 << root;
			int[] reversed = new int[count];
			int[] subBits = new int[rootSize];
			for (int i = 0; i < count; i++)
			{
				int length = lengths[start + i];
				if (length == 0)
				{
					continue;
				}
				int code = nextCode[length]++;
				int value = 0;
				for (int bit = 0; bit < length; bit++)
				{
					value = (value << 1) | ((code >> bit) & 1);
				}
				reversed[i] = value;
				if (length > root)
				{
					int prefix = value & (rootSize - 1);
					subBits[prefix] = Math.Max(subBits[prefix], length - root);
				}
			}
			int[] subStart = new int[rootSize];
			int size = rootSize;
			for (int prefix = 0; prefix < rootSize; prefix++)
			{
				if (subBits[prefix] != 0)
				{
					subStart[prefix] = size;
					size += 1 << subBits[prefix];
				}
			}

			int[] table = new int[size * 3];
			for (int entry = 0; entry < size; entry++)
			{
				table[entry * 3] = 64;
			}
			for (int prefix = 0; prefix < rootSize; prefix++)
			{
				if (subBits[prefix] != 0)
				{
					table[prefix * 3] = subBits[prefix];
					table[prefix * 3 + 1] = root;
					table[prefix * 3 + 2] = subStart[prefix] - prefix;
				}
			}
			for (int i = 0; i < count; i++)
			{
				int length = lengths[start + i];
				if (length == 0)
				{
					continue;
				}
				int op;
				int value;
				int symbol = i;
				if (kind == KindPlain)
				{
					op = 0;
					value = symbol;
				}
				else if (kind == KindLiteral)
				{
					op = symbol < 256 ? 0 : symbol == 256 ? 96 : symbol < 286 ? 16 + LengthExtra[symbol - 257] : 64;
					value = symbol < 256 ? symbol : symbol > 256 && symbol < 286 ? LengthBase[symbol - 257] : 0;
				}
				else
				{
					op = symbol < 30 ? 16 + DistExtra[symbol] : 64;
					value = symbol < 30 ? DistBase[symbol] : 0;
				}
				int first = reversed[i];
				int bits = length;
				int step = 1 << length;
				int offset = 0;
				int limit = rootSize;
				if (length > root)
				{
					int prefix = first & (rootSize - 1);
					offset = subStart[prefix];
					limit = 1 << subBits[prefix];
					first >>= root;
					bits = length - root;
					step = 1 << bits;
				}
				for (int slot = first; slot < limit; slot += step)
				{
					table[(offset + slot) * 3] = op;
					table[(offset + slot) * 3 + 1] = bits;
					table[(offset + slot) * 3 + 2] = value;
				}
			}
			return table;
		}
	}
}
