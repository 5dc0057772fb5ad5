/*
 * Holder for one unmanaged resource entry: type, name, language, code page and raw bytes.
 */
namespace Reflector.CodeModel.Memory {
	using System;

	public class UnmanagedResource : IUnmanagedResource {
		private object type;
		private object name;
		private int language;
		private int codePage;
		private byte[] value;

		/// <summary>
		/// Prints the four header values without the bytes: Type A, Name B, Language 2 and CodePage
		/// 5 give [A,B,2,5]. Type and Name must be set first, since a null one throws here.
		/// </summary>
		public override string ToString() {
			return "[" + type.ToString() + "," + name.ToString() + "," + language.ToString() + "," + codePage.ToString() + "]";
		}

		public int CodePage {
			get {
				return codePage;
			}
			set {
				codePage = value;
			}
		}

		public int Language {
			get {
				return language;
			}
			set {
				language = value;
			}
		}

		public object Name {
			get {
				return name;
			}
			set {
				name = value;
			}
		}

		public object Type {
			get {
				return type;
			}
			set {
				type = value;
			}
		}

		public byte[] Value {
			get {
				return this.value;
			}
			set {
				this.value = value;
			}
		}
	}
}
