/*
 * Decodes the literal/length and distance codes of one compressed block into the circular output
 * window held by InflateStream. Process is a resumable state machine. It copies the stream and
 * input state into locals and advances through the Mode states. Whenever input or window space
 * runs out, it saves the locals with Save and returns through stream.Flush, so the next call
 * resumes from Mode and the saved fields. While at least 258 bytes of space and 10 input bytes
 * remain, ProcessFast decodes without per-byte bounds checks. Init must set the decode tables
 * before Process runs.
 */
using System;

namespace Reflector.NS033
{
	internal sealed class InflateCodes
	{
		private const int ModeStart = 0;
		private const int ModeLength = 1;
		private const int ModeLengthExtra = 2;
		private const int ModeDistance = 3;
		private const int ModeDistanceExtra = 4;
		private const int ModeCopy = 5;
		private const int ModeLiteral = 6;
		private const int ModeWash = 7;
		private const int ModeEnd = 8;
		private const int ModeBadCode = 9;

		/// <summary>
		/// Entry n has its low n bits set (2^n − 1); for example, MaskBits[5] is 31.
		/// </summary>
		private static readonly int[] MaskBits = new int[] { 0, 1, 3, 7, 15, 31, 63, 127, 255, 511, 1023, 2047, 4095, 8191, 16383, 32767, 65535 };

		internal int Mode;

		internal int LengthRemaining;

		/// <summary>
		/// The table being walked and its base entry. They switch between the length and distance
		/// tables, and subtable links move TreeIndex.
		/// </summary>
		internal int[] Tree;

		internal int TreeIndex;

		/// <summary>
		/// The number of input bits that index the current table level.
		/// </summary>
		internal int BitsNeeded;

		internal int Literal;

		internal int ExtraBits;

		internal int Distance;

		internal byte LengthBits;

		internal byte DistBits;

		internal int[] LengthTree;

		internal int LengthTreeIndex;

		internal int[] DistTree;

		internal int DistTreeIndex;

		internal InflateCodes()
		{
		}

		internal void Init(int lengthBits, int distBits, int[] lengthTree, int lengthTreeIndex, int[] distTree, int distTreeIndex)
		{
			this.Mode = ModeStart;
			this.LengthBits = (byte)lengthBits;
			this.DistBits = (byte)distBits;
			this.LengthTree = lengthTree;
			this.LengthTreeIndex = lengthTreeIndex;
			this.DistTree = distTree;
			this.DistTreeIndex = distTreeIndex;
			this.Tree = null;
		}

		/// <summary>
		/// The incoming result is the caller's status and reaches stream.Flush unless a state
		/// replaces it. Flush receives 1 at end of block, -3 for an invalid code and -2 for an
		/// unknown Mode.
		/// </summary>
		internal int Process(InflateStream stream, int result)
		{
			int needed;
			int entry;
			int op;
			int source;

			InflateWindow codec = stream.Codec;
			int nextIn = codec.NextIn;
			int availIn = codec.AvailableIn;
			int bitBuffer = stream.BitBuffer;
			int bitCount = stream.BitCount;
			int write = stream.WritePos;
			int space = FreeSpace(stream, write);

			while (true)
			{
				switch (this.Mode)
				{
					case ModeStart:
						// 258 bytes fits the longest copy, so the fast path can write a whole
						// symbol without checking space.
						if (space >= 258 && availIn >= 10)
						{
							Save(stream, codec, bitBuffer, bitCount, nextIn, availIn, write);
							result = this.ProcessFast(this.LengthBits, this.DistBits, this.LengthTree, this.LengthTreeIndex, this.DistTree, this.DistTreeIndex, stream, codec);
							nextIn = codec.NextIn;
							availIn = codec.AvailableIn;
							bitBuffer = stream.BitBuffer;
							bitCount = stream.BitCount;
							write = stream.WritePos;
							space = FreeSpace(stream, write);
							// 1 means the fast path hit end of block and -3 an invalid code. On 0
							// it stopped at its bounds, and the slow path decodes the next symbol.
							if (result != 0)
							{
								this.Mode = result == 1 ? ModeWash : ModeBadCode;
								break;
							}
						}
						this.BitsNeeded = this.LengthBits;
						this.Tree = this.LengthTree;
						this.TreeIndex = this.LengthTreeIndex;
						this.Mode = ModeLength;
						break;

					case ModeLength:
						needed = this.BitsNeeded;
						if (!FillBits(codec, needed, ref result, ref bitBuffer, ref bitCount, ref nextIn, ref availIn))
						{
							Save(stream, codec, bitBuffer, bitCount, nextIn, availIn, write);
							return stream.Flush(result);
						}
						// Each table entry is three ints: op, the number of bits consumed, and a
						// value. For example, with TreeIndex 0 and low bits 5, the entry starts at
						// index 15.
						entry = (this.TreeIndex + (bitBuffer & MaskBits[needed])) * 3;
						bitBuffer = InflateUtil.ShiftRight(bitBuffer, this.Tree[entry + 1]);
						bitCount -= this.Tree[entry + 1];
						op = this.Tree[entry];
						if (op == 0)
						{
							this.Literal = this.Tree[entry + 2];
							this.Mode = ModeLiteral;
							break;
						}
						// Bit 16 marks a length base held in value, and the low four bits of op
						// give the count of extra bits.
						if ((op & 16) != 0)
						{
							this.ExtraBits = op & 15;
							this.LengthRemaining = this.Tree[entry + 2];
							this.Mode = ModeLengthExtra;
							break;
						}
						// With bit 64 clear, op is a link to a subtable. Op is the bit count for
						// the next lookup, and value is an offset from this entry. For example,
						// entry 40 with value 12 continues at entry 52.
						if ((op & 64) == 0)
						{
							this.BitsNeeded = op;
							this.TreeIndex = entry / 3 + this.Tree[entry + 2];
							break;
						}
						if ((op & 32) != 0)
						{
							this.Mode = ModeWash;
							break;
						}
						this.Mode = ModeBadCode;
						codec.Message = "invalid literal/length code";
						result = -3;
						Save(stream, codec, bitBuffer, bitCount, nextIn, availIn, write);
						return stream.Flush(result);

					case ModeLengthExtra:
						needed = this.ExtraBits;
						if (!FillBits(codec, needed, ref result, ref bitBuffer, ref bitCount, ref nextIn, ref availIn))
						{
							Save(stream, codec, bitBuffer, bitCount, nextIn, availIn, write);
							return stream.Flush(result);
						}
						// For example, base 11 with one extra bit set to 1 gives a length of 12.
						this.LengthRemaining += bitBuffer & MaskBits[needed];
						bitBuffer >>= needed;
						bitCount -= needed;
						this.BitsNeeded = this.DistBits;
						this.Tree = this.DistTree;
						this.TreeIndex = this.DistTreeIndex;
						this.Mode = ModeDistance;
						break;

					case ModeDistance:
						needed = this.BitsNeeded;
						if (!FillBits(codec, needed, ref result, ref bitBuffer, ref bitCount, ref nextIn, ref availIn))
						{
							Save(stream, codec, bitBuffer, bitCount, nextIn, availIn, write);
							return stream.Flush(result);
						}
						entry = (this.TreeIndex + (bitBuffer & MaskBits[needed])) * 3;
						bitBuffer >>= this.Tree[entry + 1];
						bitCount -= this.Tree[entry + 1];
						op = this.Tree[entry];
						if ((op & 16) != 0)
						{
							this.ExtraBits = op & 15;
							this.Distance = this.Tree[entry + 2];
							this.Mode = ModeDistanceExtra;
							break;
						}
						if ((op & 64) == 0)
						{
							this.BitsNeeded = op;
							this.TreeIndex = entry / 3 + this.Tree[entry + 2];
							break;
						}
						this.Mode = ModeBadCode;
						codec.Message = "invalid distance code";
						result = -3;
						Save(stream, codec, bitBuffer, bitCount, nextIn, availIn, write);
						return stream.Flush(result);

					case ModeDistanceExtra:
						needed = this.ExtraBits;
						if (!FillBits(codec, needed, ref result, ref bitBuffer, ref bitCount, ref nextIn, ref availIn))
						{
							Save(stream, codec, bitBuffer, bitCount, nextIn, availIn, write);
							return stream.Flush(result);
						}
						this.Distance += bitBuffer & MaskBits[needed];
						bitBuffer >>= needed;
						bitCount -= needed;
						this.Mode = ModeCopy;
						break;

					case ModeCopy:
						// The distance counts back from write and wraps around the window of End
						// bytes. For example, write 3, distance 10 and End 100 give a source of
						// 93.
						source = write - this.Distance;
						while (source < 0)
						{
							source += stream.End;
						}
						while (this.LengthRemaining != 0)
						{
							if (!EnsureSpace(stream, ref write, ref space, ref result))
							{
								Save(stream, codec, bitBuffer, bitCount, nextIn, availIn, write);
								return stream.Flush(result);
							}
							// Copying byte by byte lets an overlapping copy repeat recent output.
							// For example, distance 1 with length 5 writes the same byte five
							// times.
							stream.Window[write++] = stream.Window[source++];
							space--;
							if (source == stream.End)
							{
								source = 0;
							}
							this.LengthRemaining--;
						}
						this.Mode = ModeStart;
						break;

					case ModeLiteral:
						if (!EnsureSpace(stream, ref write, ref space, ref result))
						{
							Save(stream, codec, bitBuffer, bitCount, nextIn, availIn, write);
							return stream.Flush(result);
						}
						result = 0;
						stream.Window[write++] = (byte)this.Literal;
						space--;
						this.Mode = ModeStart;
						break;

					case ModeWash:
						// Eight or more buffered bits mean a whole byte was read ahead, so one
						// byte is returned to the input.
						if (bitCount > 7)
						{
							bitCount -= 8;
							availIn++;
							nextIn--;
						}
						stream.WritePos = write;
						result = stream.Flush(result);
						write = stream.WritePos;
						space = FreeSpace(stream, write);
						// The end state is entered only once every output byte has been flushed;
						// otherwise this state retries on the next call.
						if (stream.ReadPos != stream.WritePos)
						{
							Save(stream, codec, bitBuffer, bitCount, nextIn, availIn, write);
							return stream.Flush(result);
						}
						this.Mode = ModeEnd;
						break;

					// Mode stays here, so repeated calls keep returning 1.
					case ModeEnd:
						result = 1;
						Save(stream, codec, bitBuffer, bitCount, nextIn, availIn, write);
						return stream.Flush(result);

					case ModeBadCode:
						result = -3;
						Save(stream, codec, bitBuffer, bitCount, nextIn, availIn, write);
						return stream.Flush(result);

					default:
						result = -2;
						Save(stream, codec, bitBuffer, bitCount, nextIn, availIn, write);
						return stream.Flush(result);
				}
			}
		}

		/// <summary>
		/// Reads input without checking availIn, which relies on the 10-byte bound. It returns 0
		/// when space or input falls below the bounds, 1 at end of block and -3 on an invalid code,
		/// each time through GiveBack.
		/// </summary>
		internal int ProcessFast(int lengthBits, int distBits, int[] lengthTree, int lengthTreeIndex, int[] distTree, int distTreeIndex, InflateStream stream, InflateWindow codec)
		{
			int nextIn = codec.NextIn;
			int availIn = codec.AvailableIn;
			int bitBuffer = stream.BitBuffer;
			int bitCount = stream.BitCount;
			int write = stream.WritePos;
			int space = FreeSpace(stream, write);
			int lengthMask = MaskBits[lengthBits];
			int distMask = MaskBits[distBits];

			do
			{
				// 20 bits covers a 15-bit length code plus up to 5 extra bits.
				while (bitCount < 20)
				{
					availIn--;
					bitBuffer |= (codec.Input[nextIn++] & 255) << bitCount;
					bitCount += 8;
				}

				int tableIndex = bitBuffer & lengthMask;
				int[] tree = lengthTree;
				int treeBase = lengthTreeIndex;
				int entry = (treeBase + tableIndex) * 3;
				int op = tree[entry];

				while (op != 0)
				{
					bitBuffer >>= tree[entry + 1];
					bitCount -= tree[entry + 1];
					if ((op & 16) != 0)
					{
						break;
					}
					if ((op & 64) != 0)
					{
						if ((op & 32) != 0)
						{
							return GiveBack(stream, codec, bitBuffer, bitCount, nextIn, availIn, write, 1);
						}
						codec.Message = "invalid literal/length code";
						return GiveBack(stream, codec, bitBuffer, bitCount, nextIn, availIn, write, -3);
					}
					// The next lookup is the link offset plus the next op bits of input, relative
					// to the same base.
					tableIndex += tree[entry + 2];
					tableIndex += bitBuffer & MaskBits[op];
					entry = (treeBase + tableIndex) * 3;
					op = tree[entry];
				}

				if (op == 0)
				{
					bitBuffer >>= tree[entry + 1];
					bitCount -= tree[entry + 1];
					stream.Window[write++] = (byte)tree[entry + 2];
					space--;
					continue;
				}

				op &= 15;
				int copyLength = tree[entry + 2] + (bitBuffer & MaskBits[op]);
				bitBuffer >>= op;
				bitCount -= op;

				// 15 bits covers a distance code; its extra bits are refilled separately below.
				while (bitCount < 15)
				{
					availIn--;
					bitBuffer |= (codec.Input[nextIn++] & 255) << bitCount;
					bitCount += 8;
				}

				tableIndex = bitBuffer & distMask;
				tree = distTree;
				treeBase = distTreeIndex;
				entry = (treeBase + tableIndex) * 3;
				op = tree[entry];

				while (true)
				{
					bitBuffer >>= tree[entry + 1];
					bitCount -= tree[entry + 1];
					if ((op & 16) != 0)
					{
						break;
					}
					if ((op & 64) != 0)
					{
						codec.Message = "invalid distance code";
						return GiveBack(stream, codec, bitBuffer, bitCount, nextIn, availIn, write, -3);
					}
					tableIndex += tree[entry + 2];
					tableIndex += bitBuffer & MaskBits[op];
					entry = (treeBase + tableIndex) * 3;
					op = tree[entry];
				}

				op &= 15;
				while (bitCount < op)
				{
					availIn--;
					bitBuffer |= (codec.Input[nextIn++] & 255) << bitCount;
					bitCount += 8;
				}

				int distance = tree[entry + 2] + (bitBuffer & MaskBits[op]);
				bitBuffer >>= op;
				bitCount -= op;
				// Space is charged for the whole copy at once, before any byte is written.
				space -= copyLength;

				int source = write - distance;
				// Without a wrap, the first two bytes are copied up front. A distance of 1 is
				// copied byte by byte so that the second byte repeats the first.
				if (write >= distance)
				{
					if (write - source > 0 && 2 > write - source)
					{
						stream.Window[write++] = stream.Window[source++];
						stream.Window[write++] = stream.Window[source++];
					}
					else
					{
						Array.Copy(stream.Window, source, stream.Window, write, 2);
						write += 2;
						source += 2;
					}
					copyLength -= 2;
				}
				else
				{
					// The source wraps by adding End until it is non-negative. A copy that runs
					// past End first copies the tail up to End and then continues from index 0.
					do
					{
						source += stream.End;
					}
					while (source < 0);

					int tail = stream.End - source;
					if (copyLength > tail)
					{
						copyLength -= tail;
						if (write - source > 0 && tail > write - source)
						{
							do
							{
								stream.Window[write++] = stream.Window[source++];
								tail--;
							}
							while (tail != 0);
						}
						else
						{
							Array.Copy(stream.Window, source, stream.Window, write, tail);
							write += tail;
						}
						source = 0;
					}
				}

				// Array.Copy acts as if the source were buffered first, so a copy that overlaps
				// its own output is done byte by byte to repeat the pattern.
				if (write - source > 0 && copyLength > write - source)
				{
					do
					{
						stream.Window[write++] = stream.Window[source++];
						copyLength--;
					}
					while (copyLength != 0);
				}
				else
				{
					Array.Copy(stream.Window, source, stream.Window, write, copyLength);
					write += copyLength;
				}
			}
			while (space >= 258 && availIn >= 10);

			return GiveBack(stream, codec, bitBuffer, bitCount, nextIn, availIn, write, 0);
		}

		/// <summary>
		/// Returns the contiguous free bytes ahead of write. When write is behind the reader, the
		/// count stops one byte short of ReadPos so that a full window differs from an empty one.
		/// For example, with End 100 and ReadPos 40, write 90 gives 10 and write 20 gives 19.
		/// </summary>
		private static int FreeSpace(InflateStream stream, int write)
		{
			return write < stream.ReadPos ? stream.ReadPos - write - 1 : stream.End - write;
		}

		/// <summary>
		/// Adds input bytes, least significant first, above the bits already held. It returns false
		/// when the input runs out, and the partial bits are kept for the next call. Result becomes
		/// 0 once any byte is read.
		/// </summary>
		private static bool FillBits(InflateWindow codec, int needed, ref int result, ref int bitBuffer, ref int bitCount, ref int nextIn, ref int availIn)
		{
			while (bitCount < needed)
			{
				if (availIn == 0)
				{
					return false;
				}
				result = 0;
				availIn--;
				bitBuffer |= (codec.Input[nextIn++] & 255) << bitCount;
				bitCount += 8;
			}
			return true;
		}

		/// <summary>
		/// First tries wrapping write to 0 when it is at End and the reader has moved. Then it
		/// flushes so the reader can free space, and tries the wrap again. It returns false only if
		/// the window is still full.
		/// </summary>
		private static bool EnsureSpace(InflateStream stream, ref int write, ref int space, ref int result)
		{
			if (space != 0)
			{
				return true;
			}
			if (write == stream.End && stream.ReadPos != 0)
			{
				write = 0;
				space = FreeSpace(stream, write);
			}
			if (space != 0)
			{
				return true;
			}
			stream.WritePos = write;
			result = stream.Flush(result);
			write = stream.WritePos;
			space = FreeSpace(stream, write);
			if (write == stream.End && stream.ReadPos != 0)
			{
				write = 0;
				space = FreeSpace(stream, write);
			}
			return space != 0;
		}

		/// <summary>
		/// TotalIn grows by the bytes consumed since codec.NextIn was last stored, so it must be
		/// updated before NextIn is overwritten.
		/// </summary>
		private static void Save(InflateStream stream, InflateWindow codec, int bitBuffer, int bitCount, int nextIn, int availIn, int write)
		{
			stream.BitBuffer = bitBuffer;
			stream.BitCount = bitCount;
			codec.AvailableIn = availIn;
			codec.TotalIn += nextIn - codec.NextIn;
			codec.NextIn = nextIn;
			stream.WritePos = write;
		}

		/// <summary>
		/// Returns whole bytes that were read ahead into the bit buffer, capped at the number of
		/// bytes read during this call. For example, bitCount 19 with 7 bytes read returns 2 bytes
		/// and leaves bitCount at 3.
		/// </summary>
		private static int GiveBack(InflateStream stream, InflateWindow codec, int bitBuffer, int bitCount, int nextIn, int availIn, int write, int code)
		{
			int unused = codec.AvailableIn - availIn;
			unused = (bitCount >> 3) < unused ? bitCount >> 3 : unused;
			availIn += unused;
			nextIn -= unused;
			bitCount -= unused << 3;
			Save(stream, codec, bitBuffer, bitCount, nextIn, availIn, write);
			return code;
		}
	}
}
