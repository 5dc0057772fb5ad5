/*
 * Holds one decoded IL instruction: its offset, its numeric code, its raw operand and the method
 * it belongs to. For the listed codes the operand is a metadata token, and Value resolves that
 * token through the owning method's metadata on every read. As a result, Equals and ToString see
 * resolved objects rather than raw integers.
 */
namespace Reflector.Metadata
{
	using Reflector.CodeModel;
	using System;
	using System.Globalization;
	using System.IO;

	internal class Instruction2 : IInstruction
	{
		private MethodReference2 _Method;
		private int _Offset;
		private int _Code;
		private object _Value;

		internal Instruction2(MethodReference2 method, int offset, int opCode, object value)
		{
			this._Method = method;
			this._Offset = offset;
			this._Code = opCode;
			this._Value = value;
		}

		public override bool Equals(object other)
		{
			if (this == other)
			{
				return (true);
			}

			IInstruction iObj = (other as IInstruction);
			if (iObj != null)
			{
				// Two instructions are equal only when offset and code match and their values are
				// both null or equal by Value.Equals; GetHashCode sums code and offset, which
				// equal instructions always share.
				if (Offset.Equals(iObj.Offset))
				{
					if (!Code.Equals(iObj.Code))
					{
						return (false);
					}

					if ((Value == null) && (iObj.Value == null))
					{
						return (true);
					}

					if ((Value != null) && Value.Equals(iObj.Value))
					{
						return (true);
					}
				}
				return false;
			}
			return false;
		}

		public override int GetHashCode()
		{
			return (Code.GetHashCode() + Offset.GetHashCode());
		}

		public override string ToString()
		{
			object itemValue = this.Value;
			using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture))
			{
				// Formats the offset and the code as four hex digits each, then the value if there
				// is one; offset 0x1A with code 0x28 gives "L001A: 0028" followed by the resolved
				// operand.
				writer.Write("L" + this.Offset.ToString("X4", CultureInfo.InvariantCulture));
				writer.Write(": ");
				writer.Write(this._Code.ToString("X4"));
				if (itemValue != null)
				{
					writer.Write(" ");
					writer.Write(itemValue.ToString());
				}
				return (writer.ToString());
			}
		}

		internal bool Validate()
		{
			return (this._Method != null);
		}

		public int Code
		{
			get
			{
				return (this._Code);
			}
			set
			{
				this._Code = value;
			}
		}

		public int Offset
		{
			get
			{
				return (this._Offset);
			}
			set
			{
				this._Offset = value;
			}
		}

		public object Value
		{
			get
			{
				switch (this._Code)
				{
					case 0x27:
					case 0x28:
					case 0x29:
					case 0x6F:
					case 0x70:
					case 0x71:
					case 0x74:
					case 0x75:
					case 0x79:
					case 0x7B:
					case 0x7C:
					case 0x7D:
					case 0x7E:
					case 0x7F:
					case 0x80:
					case 0x81:
					case 0x8C:
					case 0x8D:
					case 0x8F:
					case 0xA3:
					case 0xA4:
					case 0xA5:
					case 0xC2:
					case 0xC6:
					case 0xD0:
					case 0xFE06:
					case 0xFE07:
					case 0xFE15:
					case 0xFE16:
					case 0xFE1C:
						// The declaring type is passed as the IGenericArgumentProvider, or null
						// when it is not one, together with the method itself.
						return this._Method.GetMetadata().ResolveToken((int) this._Value, this._Method.DeclaringType as IGenericArgumentProvider, this._Method);

					case 0x73:
						int token = (int) this._Value;
						// A zero token is not resolved; the boxed integer 0 is returned in its
						// place.
						if (token != 0)
						{
							return this._Method.GetMetadata().ResolveToken(token, this._Method.DeclaringType as IGenericArgumentProvider, this._Method);
						}
						return 0;
				}
				return this._Value;
			}

			set
			{
				throw (new NotSupportedException());
			}
		}
	}
}
