namespace Reflector.Metadata
{
	/// <summary>
	/// A method body with a fat header: the header fields, the IL bytes and the extra data sections
	/// (exception clauses) that follow the IL, or null when there are none.
	/// </summary>
	internal class MethodBodyData
	{
		private int maxStack;
		private bool initializeLocalVariables;
		private int localSignatureToken;
		private byte[] code;
		private byte[] dataSection;

		protected void SetHeader(int maxStack, bool initializeLocalVariables, int localSignatureToken)
		{
			this.maxStack = maxStack;
			this.initializeLocalVariables = initializeLocalVariables;
			this.localSignatureToken = localSignatureToken;
		}

		protected void SetData(byte[] code, byte[] dataSection)
		{
			this.code = code;
			this.dataSection = dataSection;
		}

		/// <summary>
		/// The StandAloneSig token of the locals signature, or 0 when the method has no locals.
		/// </summary>
		public int GetLocalSignatureToken()
		{
			return this.localSignatureToken;
		}

		public byte[] GetDataSection()
		{
			return this.dataSection;
		}

		public byte[] Code
		{
			get { return this.code; }
		}

		public bool InitializeLocalVariables
		{
			get { return this.initializeLocalVariables; }
		}

		public int MaxStack
		{
			get { return this.maxStack; }
		}
	}
}
