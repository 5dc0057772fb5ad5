/*
 * Joins an assembly reference with the file path it was read from. Location is the only state of
 * its own; every other member, including Resolve, CompareTo and ToString, forwards to the wrapped
 * reference. Setters therefore change that wrapped object, and anyone else holding it sees the
 * change.
 */
namespace Reflector.Metadata
{
	using System;
	using Reflector.CodeModel;

	/// <summary>
	/// An assembly reference read from a file, paired with the path of that file.
	/// </summary>
	internal sealed class AssemblyReference2 : IAssemblyLocation
	{
		/// <summary>
		/// Not checked for null; with null, every forwarded member would throw
		/// NullReferenceException.
		/// </summary>
		private readonly IAssemblyReference reference;
		private string location;

		public AssemblyReference2(IAssemblyReference reference, string location)
		{
			this.reference = reference;
			this.location = location;
		}

		/// <summary>
		/// Can be changed after construction without touching the wrapped reference.
		/// </summary>
		public string Location
		{
			get { return this.location; }
			set { this.location = value; }
		}

		public IModule Context
		{
			get { return this.reference.Context; }
			set { this.reference.Context = value; }
		}

		public string Culture
		{
			get { return this.reference.Culture; }
			set { this.reference.Culture = value; }
		}

		public byte[] HashValue
		{
			get { return this.reference.HashValue; }
			set { this.reference.HashValue = value; }
		}

		public string Name
		{
			get { return this.reference.Name; }
			set { this.reference.Name = value; }
		}

		public byte[] PublicKey
		{
			get { return this.reference.PublicKey; }
			set { this.reference.PublicKey = value; }
		}

		public byte[] PublicKeyToken
		{
			get { return this.reference.PublicKeyToken; }
			set { this.reference.PublicKeyToken = value; }
		}

		public bool Retargetable
		{
			get { return this.reference.Retargetable; }
			set { this.reference.Retargetable = value; }
		}

		public Version Version
		{
			get { return this.reference.Version; }
			set { this.reference.Version = value; }
		}

		public IAssembly Resolve()
		{
			return this.reference.Resolve();
		}

		public int CompareTo(object obj)
		{
			return this.reference.CompareTo(obj);
		}

		/// <summary>
		/// The text is the wrapped reference's own, and the location is not part of it.
		/// </summary>
		public override string ToString()
		{
			return this.reference.ToString();
		}
	}
}
