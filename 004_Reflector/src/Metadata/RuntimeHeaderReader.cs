namespace Reflector.Metadata
{
	using System;
	using System.IO;
	using System.Text;

	/// <summary>
	/// Reads the metadata root up to its stream count: the "BSJB" signature, the version numbers,
	/// the length-prefixed runtime version string (padded to 4 bytes) and the flags.
	/// </summary>
	internal sealed class RuntimeHeaderReader
	{
		private string targetRuntimeVersion;

		public RuntimeHeaderReader(BinaryReader reader)
		{
			if (reader.ReadUInt32() != 0x424A5342)
			{
				throw new InvalidOperationException("Invalid metadata signature.");
			}
			reader.ReadUInt16(); // MajorVersion
			reader.ReadUInt16(); // MinorVersion
			reader.ReadUInt32(); // Reserved
			int length = reader.ReadInt32();
			byte[] version = reader.ReadBytes(length);
			this.targetRuntimeVersion = Encoding.UTF8.GetString(version).TrimEnd('\0');
			reader.ReadUInt16(); // Flags
		}

		public string TargetRuntimeVersion
		{
			get { return this.targetRuntimeVersion; }
		}
	}
}
