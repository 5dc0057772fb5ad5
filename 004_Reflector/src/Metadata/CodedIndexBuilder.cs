/*
 * Holds integer kind constants, thirteen coded index lists of those kinds, and a table of bit
 * widths. GetCodedTokenTable chooses a list by a code from 64 to 73 or from 80 to 82 and rejects
 * any other code. GetCodedTokenBits is a plain lookup into the width table by index. The two
 * methods share no state, and every array is a static field assigned once.
 */
using System;

namespace Reflector.Metadata
{
	internal struct CodedIndexBuilder
	{
		public const int TokenKind0 = 0;
		public const int TokenKind1 = 1;
		public const int TokenKind2 = 2;
		public const int TokenKind3 = 3;
		public const int TokenKind4 = 4;
		public const int TokenKind5 = 5;
		public const int TokenKind6 = 6;
		public const int TokenKind7 = 7;
		public const int TokenKind8 = 8;
		public const int TokenKind9 = 9;
		public const int TokenKind10 = 10;
		public const int TokenKind11 = 11;
		public const int TokenKind12 = 12;
		public const int TokenKind13 = 13;
		public const int TokenKind14 = 14;
		public const int TokenKind15 = 15;
		public const int TokenKind16 = 16;
		public const int TokenKind17 = 17;
		public const int TokenKind18 = 18;
		public const int TokenKind19 = 19;
		public const int TokenKind20 = 20;
		public const int TokenKind21 = 21;
		public const int TokenKind22 = 22;
		public const int TokenKind23 = 23;
		public const int TokenKind24 = 24;
		public const int TokenKind25 = 25;
		public const int TokenKind26 = 26;
		public const int TokenKind27 = 27;
		public const int TokenKind28 = 28;
		public const int TokenKind29 = 29;
		public const int TokenKind30 = 30;
		public const int TokenKind31 = 31;
		public const int TokenKind32 = 32;
		public const int TokenKind33 = 33;
		public const int TokenKind34 = 34;
		public const int TokenKind35 = 35;
		public const int TokenKind36 = 36;
		public const int TokenKind37 = 37;
		public const int TokenKind38 = 38;
		public const int TokenKind39 = 39;
		public const int TokenKind40 = 40;
		public const int TokenKind41 = 41;
		public const int TokenKind42 = 42;
		public const int TokenKind43 = 43;
		public const int TokenKind44 = 44;

		#region Code Index Types

		/// <summary>
		/// These thirteen codes are the only values GetCodedTokenTable accepts; the gap from 74 to
		/// 79 sends those values to the exception.
		/// </summary>
		public const int TokenKind64 = 64;
		public const int TokenKind65 = 65;
		public const int TokenKind66 = 66;
		public const int TokenKind67 = 67;
		public const int TokenKind68 = 68;
		public const int TokenKind69 = 69;
		public const int TokenKind70 = 70;
		public const int TokenKind71 = 71;
		public const int TokenKind72 = 72;
		public const int TokenKind73 = 73;
		public const int TokenKind80 = 80;
		public const int TokenKind81 = 81;
		public const int TokenKind82 = 82;

		#endregion

		public const int TokenKind97 = 97;
		public const int TokenKind99 = 99;
		public const int TokenKind101 = 101;
		public const int TokenKind102 = 102;
		public const int TokenKind103 = 103;
		public const int TokenKind112 = 112;

		/// <summary>
		/// Each list is returned exactly as written, in this order. GetCodedTokenTable hands out
		/// these same array instances, so writing into a returned array changes it for every later
		/// caller.
		/// </summary>
		private static readonly int[] CodedIndex_TypeDefOrRef = new int[] { TokenKind2, TokenKind1, TokenKind27 };
		private static readonly int[] CodedIndex_HasConstant = new int[] { TokenKind4, TokenKind8, TokenKind23 };
		private static readonly int[] CodedIndex_TypeMemberOrString = new int[] { TokenKind1, TokenKind2, TokenKind6, TokenKind10, TokenKind112 };
		private static readonly int[] CodedIndex_HasSemantics = new int[] { TokenKind20, TokenKind23 };
		private static readonly int[] CodedIndex_ResolutionScope = new int[] { TokenKind0, TokenKind26, TokenKind35, TokenKind1 };
		private static readonly int[] CodedIndex_HasFieldMarshal = new int[] { TokenKind4, TokenKind8 };
		private static readonly int[] CodedIndex_HasDeclSecurity = new int[] { TokenKind2, TokenKind6, TokenKind32 };
		private static readonly int[] CodedIndex_MemberRefParent = new int[] { TokenKind2, TokenKind1, TokenKind26, TokenKind6, TokenKind27 };
		private static readonly int[] CodedIndex_MethodDefOrRef = new int[] { TokenKind6, TokenKind10 };
		private static readonly int[] CodedIndex_MemberForwarded = new int[] { TokenKind4, TokenKind6 };
		private static readonly int[] CodedIndex_Implementation = new int[] { TokenKind38, TokenKind35, TokenKind39 };
		/// <summary>
		/// Twenty entries, the longest list here, which gives 5 in Bits.
		/// </summary>
		private static readonly int[] CodedIndex_HasCustomAttribute = new int[] { TokenKind6, TokenKind4, TokenKind1, TokenKind2, TokenKind8, TokenKind9, TokenKind10, TokenKind0, TokenKind14, TokenKind23, TokenKind20, TokenKind17, TokenKind26, TokenKind27, TokenKind32, TokenKind35, TokenKind38, TokenKind39, TokenKind40, TokenKind42 };
		private static readonly int[] CodedIndex_TypeOrMethodDef = new int[] { TokenKind2, TokenKind6 };

		/// <summary>
		/// Entry n is the smallest b for which 2 to the power b is at least n. For 5, 2^2 = 4 is
		/// too small and 2^3 = 8 is enough, so the entry is 3. For 20, 16 &lt; 20 &lt;= 32 gives 5.
		/// Valid indexes run from 0 to 32.
		/// </summary>
		private static readonly int[] Bits = new int[] {
			0, 1, 1, 2, 2, 3, 3, 3, 3, 4, 
			4, 4, 4, 4, 4, 4, 4, 5, 5, 5, 
			5, 5, 5, 5, 5, 5, 5, 5, 5, 5, 
			5, 5, 5 };

		/// <summary>
		/// Maps a coded index kind to its list through a switch on the constant values; for
		/// example, 68 returns the four-entry ResolutionScope list.
		/// </summary>
		public static int[] GetCodedTokenTable(int codedType)
		{
			switch (codedType)
			{
				case TokenKind64:
					return CodedIndex_TypeDefOrRef;
				case TokenKind65:
					return CodedIndex_HasConstant;
				case TokenKind66:
					return CodedIndex_TypeMemberOrString;
				case TokenKind67:
					return CodedIndex_HasSemantics;
				case TokenKind68:
					return CodedIndex_ResolutionScope;
				case TokenKind69:
					return CodedIndex_HasFieldMarshal;
				case TokenKind70:
					return CodedIndex_HasDeclSecurity;
				case TokenKind71:
					return CodedIndex_MemberRefParent;
				case TokenKind72:
					return CodedIndex_MethodDefOrRef;
				case TokenKind73:
					return CodedIndex_MemberForwarded;
				case TokenKind80:
					return CodedIndex_Implementation;
				case TokenKind81:
					return CodedIndex_HasCustomAttribute;
				case TokenKind82:
					return CodedIndex_TypeOrMethodDef;
			}
			// Any other code, such as 74, throws with the code written as two uppercase hex
			// digits, here "4A". The invariant culture keeps this text the same in every locale.
			throw new InvalidOperationException(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Invalid coded token type '{0}'.", codedType.ToString("X2", System.Globalization.CultureInfo.InvariantCulture)));
		}

		/// <summary>
		/// Indexes Bits directly with no range check of its own. A value outside 0 to 32, including
		/// the codes from 64 up that GetCodedTokenTable takes, throws IndexOutOfRangeException,
		/// while 3 gives 2.
		/// </summary>
		public static int GetCodedTokenBits(int codedType)
		{
			return Bits[codedType];
		}
	}
}
