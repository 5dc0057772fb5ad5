/*
 * Assigns each opcode value a small integer class through one large switch and returns one of the
 * constants declared here. Values from 0 to 255 and from 65024 to 65054 are listed case by case.
 * Any value not listed, whether it falls in a gap inside those ranges or outside them, gets
 * Class19. The method keeps no state and always returns a value.
 */
namespace Reflector.Metadata
{
	internal struct OperandClass
	{
		/// <summary>
		/// Callers see only the numeric values, so the order in which the constants are declared
		/// has no effect.
		/// </summary>
		public const int Class0 = 0;
		public const int Class15 = 15;
		public const int Class1 = 1;
		public const int Class2 = 2;
		public const int Class3 = 3;
		public const int Class4 = 4;
		public const int Class5 = 5;
		public const int Class6 = 6;
		public const int Class7 = 7;
		public const int Class9 = 9;
		public const int Class10 = 10;
		public const int Class11 = 11;
		public const int Class12 = 12;
		public const int Class13 = 13;
		public const int Class14 = 14;
		public const int Class16 = 16;
		public const int Class17 = 17;
		public const int Class18 = 18;
		public const int Class19 = 19;

		/// <summary>
		/// For example, 31 gives Class16, 45 gives Class15, 69 gives Class11 and 123 gives Class1.
		/// </summary>
		public static int GetCharacterClass(int opCode)
		{
			switch (opCode)
			{
				case 0: case 1: case 2: case 3: case 4: case 5: case 6:
				case 7: case 8: case 9: case 10: case 11: case 12: case 13:
					return Class5;

				case 14: case 15: case 16: case 17: case 18: case 19:
					return Class18;

				case 20: case 21: case 22: case 23: case 24: case 25:
				case 26: case 27: case 28: case 29: case 30:
					return Class5;

				case 31:
					return Class16;
				case 32:
					return Class2;
				case 33:
					return Class3;
				case 34:
					return Class17;
				case 35:
					return Class7;

				// Value 36 has no case, so it reaches the default and gives Class19.
				case 37: case 38:
					return Class5;

				case 39: case 40:
					return Class4;

				case 41:
					return Class9;
				case 42:
					return Class5;

				case 43: case 44: case 45: case 46: case 47: case 48: case 49:
				case 50: case 51: case 52: case 53: case 54: case 55:
					return Class15;

				case 56: case 57: case 58: case 59: case 60: case 61: case 62:
				case 63: case 64: case 65: case 66: case 67: case 68:
					return Class0;

				case 69:
					return Class11;

				case 70: case 71: case 72: case 73: case 74: case 75: case 76:
				case 77: case 78: case 79: case 80: case 81: case 82: case 83:
				case 84: case 85: case 86: case 87: case 88: case 89: case 90:
				case 91: case 92: case 93: case 94: case 95: case 96: case 97:
				case 98: case 99: case 100: case 101: case 102: case 103: case 104:
				case 105: case 106: case 107: case 108: case 109: case 110:
					return Class5;

				case 111:
					return Class4;

				case 112: case 113:
					return Class13;

				case 114:
					return Class10;
				case 115:
					return Class4;

				case 116: case 117:
					return Class13;

				case 118: case 119:
					return Class5;

				// Value 120 is skipped between 119 and 121, so it also gives Class19.
				case 121:
					return Class13;
				case 122:
					return Class5;

				case 123: case 124: case 125: case 126: case 127: case 128:
					return Class1;

				case 129:
					return Class13;

				case 130: case 131: case 132: case 133: case 134:
				case 135: case 136: case 137: case 138: case 139:
					return Class5;

				case 140: case 141:
					return Class13;

				case 142:
					return Class5;
				case 143:
					return Class13;

				case 144: case 145: case 146: case 147: case 148: case 149: case 150:
				case 151: case 152: case 153: case 154: case 155: case 156: case 157:
				case 158: case 159: case 160: case 161: case 162:
					return Class5;

				case 163: case 164: case 165:
					return Class13;

				// Values 166 to 178 have no case and fall to Class19, as do 187 to 193, 196, 197
				// and 199 to 207.
				case 179: case 180: case 181: case 182:
				case 183: case 184: case 185: case 186:
					return Class5;

				case 194:
					return Class13;
				case 195:
					return Class5;
				case 198:
					return Class13;
				case 208:
					return Class12;

				case 209: case 210: case 211: case 212: case 213: case 214:
				case 215: case 216: case 217: case 218: case 219: case 220:
					return Class5;

				case 221:
					return Class0;
				case 222:
					return Class15;

				// Values 225, 226, 228 to 244, 246 and 247 are absent here, and every value from
				// 256 to 65023 also falls through to Class19.
				case 223: case 224: case 227: case 245:
				case 248: case 249: case 250: case 251:
				case 252: case 253: case 254: case 255:
					return Class5;

				// These values run from 0xFE00 to 0xFE1E, so callers must pass the full value:
				// 65030 (0xFE06) gives Class4, while 6 alone gives Class5.
				case 65024: case 65025: case 65026:
				case 65027: case 65028: case 65029:
					return Class5;

				case 65030: case 65031:
					return Class4;

				case 65033: case 65034: case 65035:
				case 65036: case 65037: case 65038:
					return Class14;

				// The gaps at 65032, 65040, 65049 and 65051, and any value above 65054, give
				// Class19.
				case 65039: case 65041:
					return Class5;

				case 65042:
					return Class16;

				case 65043: case 65044:
					return Class5;

				case 65045: case 65046:
					return Class13;

				case 65047: case 65048: case 65050:
					return Class5;

				case 65052:
					return Class13;

				case 65053: case 65054:
					return Class5;

				default:
					return Class19;
			}
		}
	}
}
