/*
 * Represents an assembly read from disk. The constructor loads the named module and then every
 * module file each loaded module lists, and it stores any failure instead of throwing it. Identity
 * values such as name, version, culture and keys come from the first module that carries an
 * assembly self-reference. Entry point, type, resources and attributes come from the first module,
 * and only while no failure is stored. Every shown property setter throws NotSupportedException,
 * so the object does not change through its properties after construction. A nested read-only list
 * wraps the resources.
 */
using System;
using System.IO;
using System.Collections;
using System.Globalization;
using Reflector;
using Reflector.CodeModel;
using Reflector.CodeModel.Memory;

namespace Reflector.Metadata
{
	internal class Assembly2 : IAssembly, IAssemblyLocation, IAssemblyReference, IComparable, IDisposable, ICustomAttributeProvider
	{
		private string _Location;
		/// <summary>
		/// Failure captured during construction; while it is set, the module-backed properties
		/// return empty defaults and Status reports its message.
		/// </summary>
		private Exception _Exception;
		private HashAlgorithm _HashAlgorithm;
		/// <summary>
		/// Self-reference taken from the first module that has one; null means every identity
		/// property returns null or false.
		/// </summary>
		private IAssemblyReference _AssemblyReference;
		private IAssemblyManager _AssemblyManager;
		private ICustomAttribute[] _Attributes;
		private IModuleCollection _Modules;

		public Assembly2(IAssemblyManager manager, string location) 
		{
			_Location = location;
			_AssemblyManager = manager;
			_Attributes = null;
			_Modules = new ModuleCollection();
			_AssemblyReference = null;
			_HashAlgorithm = HashAlgorithm.None;

			try
			{
				// The loop reads _Modules.Count on each pass, so modules appended by AddModule
				// during the loop are scanned for further file names as well.
				AddModule(Path.GetFileName(location), Path.GetDirectoryName(location));
				for (int i = 0; i < _Modules.Count; i++)
				{
					string[] names = ((MetadataModule)_Modules[i]).GetModuleFileNames();
					for (int j = 0; j < names.Length; j++)
						AddModule(names[j], Path.GetDirectoryName(location));
				}

				// Modules that load but carry no assembly self-reference still count as a failure.
				if (_AssemblyReference == null)
					throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Module '{0}' does not contain an assembly manifest.", location));
			}
			catch (Exception e)
			{
				// The object is still constructed after a failure; callers see the error through
				// Status and ToString.
				_Exception = e;
			}
		}

		/// <summary>
		/// Shared by all instances; Dispose calls Unload on it with this instance.
		/// </summary>
		private static DocumentationProvider _DocumentationProvider = new DocumentationProvider();

		internal string FormatObject(object value)
		{
			return _DocumentationProvider.GetDocumentation(value);
		}

		internal void AddModule(string name, string folder)
		{
			for (int i = 0; i < _Modules.Count; i++)
			{
				// Names are compared in invariant lower case, so a module listed twice or with
				// different casing is loaded once.
				if (name.ToLower(CultureInfo.InvariantCulture) == _Modules[i].Name.ToLower(CultureInfo.InvariantCulture))
					return;
			}

			string location = Path.Combine(folder, name);
            // Existence is checked on the path with environment variables expanded, while the
            // unexpanded path goes to MetadataModule and into the error text.
            if (!File.Exists(EnvironmentVariableExpander.ExpandEnvironmentVariables(location)))
				throw new IOException(string.Format(CultureInfo.InvariantCulture, "File '{0}' not found.", location));

			MetadataModule module = new MetadataModule(_AssemblyManager, this, location);
			// The module is added before the metadata check, so a file that is not a .NET module
			// still appears in Modules when the exception is raised.
			_Modules.Add(module);
			if (!module.HasMetadata())
				throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "'{0}' is not a .NET module.", location));

			// Each added module overwrites the hash algorithm, so the value from the last module
			// loaded wins.
			_HashAlgorithm = module.HashAlgorithm;
			if ((_AssemblyReference == null) && (module.GetSelfAssemblyReference() != null))
				_AssemblyReference = module.GetSelfAssemblyReference();
		}

		internal void AddCustomAttribute(ICustomAttribute attribute)
		{
			if (_Attributes == null)
			{
				_Attributes = new ICustomAttribute[] { attribute };
			}
			else
			{
				// Copies the existing array into a new one that is one slot longer, keeping the
				// order of addition. For example, with 2 attributes a third call allocates length
				// 3 and writes the new attribute at index 2.
				ICustomAttribute[] attributes = _Attributes;
				_Attributes = new ICustomAttribute[attributes.Length + 1];
				attributes.CopyTo(_Attributes, 0);
				_Attributes[attributes.Length] = attribute;
			}
		}

		public override string ToString()
		{
			if (_Exception == null)
				return ReferenceComparer.GetAssemblyNameString(this);

			// On failure the text is the name, a comma and the error message.
			return this.Name + ", " + _Exception.Message;
		}

		public void Dispose()
		{
			_DocumentationProvider.Unload(this);
		}

		public IAssembly Resolve()
		{
			return this;
		}

		public override int GetHashCode()
		{
			// Only Name is hashed; without a self-reference this is the file name without
			// extension.
			return this.Name.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			if (this == obj) return true;

			IAssemblyReference reference = obj as IAssemblyReference;
			if (reference != null)
			{
				// A comparer on the assembly manager, when present, takes precedence over the
				// default reference comparison.
				if (_AssemblyManager.Comparer != null)
					return _AssemblyManager.Comparer.Equals(this, reference);

				return ReferenceComparer.AreAssemblyReferencesEqual(this, reference);
			}

			return false;
		}

		public int CompareTo(object obj)
		{
			IAssembly assembly = obj as IAssembly;
			// This instance's Status is never null, so the shortcut returns 0 whenever the other
			// assembly has a non-null Status and the same Location. Other objects that are not
			// assembly references throw ArgumentException.
			if ((this.Status != null) && (assembly != null) && (assembly.Status != null) && (this.Location == assembly.Location))
				return 0;

			IAssemblyReference reference = obj as IAssemblyReference;
			if (reference == null)
				throw new ArgumentException("Argument must be an assembly name.", "obj");

			return ReferenceComparer.CompareAssemblyReferences(this, reference);
		}

		#region IAssembly Members

		public IAssemblyManager AssemblyManager
		{
			get { return _AssemblyManager; }
			set { throw new NotSupportedException(); }
		}

		public ICustomAttributeCollection Attributes
		{
			get
			{
				// Module attributes are requested on every read before _Attributes is checked, and
				// a new collection wrapper is returned each time.
				if ((_Exception == null) && (_Modules.Count > 0))
					((MetadataModule)_Modules[0]).LoadModuleAttributes();

				if (_Attributes != null)
					return new CustomAttributeCollection2(_Attributes);
				
				return CustomAttributeCollection2.CreateEmpty();
			}
		}

		public IModule Context
		{
			get { return null; }
			set { throw new NotSupportedException(); }
		}

		public string Culture
		{
			get
			{
				if (_AssemblyReference != null)
					return _AssemblyReference.Culture;

				return null;
			}
			set { throw new NotSupportedException(); }
		}

		public IMethodDeclaration EntryPoint
		{
			get
			{
				if ((_Exception == null) && (_Modules.Count > 0))
				{
					MetadataModule module = (MetadataModule)_Modules[0];
					return module.EntryPoint;
				}

				return null;
			}
			set { throw new NotSupportedException(); }
		}

		public HashAlgorithm HashAlgorithm
		{
			get { return _HashAlgorithm; }
			set { throw new NotSupportedException(); }
		}

		public byte[] HashValue
		{
			get
			{
				if (_AssemblyReference != null)
					return _AssemblyReference.HashValue;

				return null;
			}
			set { throw new NotSupportedException(); }
		}

		public string Location
		{
			get { return _Location; }
			set { throw new NotSupportedException(); }
		}

		public IModuleCollection Modules
		{
			get { return _Modules; }
		}

		public string Name
		{
			get
			{
				// Without a self-reference the name falls back to the file name without extension,
				// or to the raw location if Path rejects it with ArgumentException.
				if (_AssemblyReference != null)
					return _AssemblyReference.Name;

				try
				{
					return Path.GetFileNameWithoutExtension(_Location);
				}
				catch (ArgumentException)
				{
					return _Location;
				}
			}
			set { throw new NotSupportedException(); }
		}

		public byte[] PublicKey
		{
			get
			{
				if (_AssemblyReference != null)
					return _AssemblyReference.PublicKey;

				return null;
			}
			set { throw new NotSupportedException(); }
		}

		public byte[] PublicKeyToken
		{
			get
			{
				if (_AssemblyReference != null)
					return _AssemblyReference.PublicKeyToken;

				return null;
			}
			set { throw new NotSupportedException(); }
		}

		public IResourceCollection Resources
		{
			get
			{
				if ((_Exception == null) && (this.Modules.Count > 0))
				{
					MetadataModule module = (MetadataModule)_Modules[0];
					return new ResourceList(module.GetResources());
				}

				return new ResourceList(new IResource[0]);
			}
		}

		public bool Retargetable
		{
			// This is false when no self-reference was found.
			get { return (_AssemblyReference != null) && _AssemblyReference.Retargetable; }
			set { throw new NotSupportedException(); }
		}

		public string Status
		{
			get
			{
				// An empty string means loading succeeded; otherwise this is the captured
				// exception's message.
				if (_Exception != null)
					return _Exception.Message;

				return string.Empty;
			}
		}

		public AssemblyType Type
		{
			get
			{
				if ((_Exception == null) && (_Modules.Count > 0))
				{
					MetadataModule module = (MetadataModule)_Modules[0];
					return module.Type;
				}

				return AssemblyType.None;
			}
			set { throw new NotSupportedException(); }
		}

		public Version Version
		{
			get
			{
				if (_AssemblyReference != null)
					return _AssemblyReference.Version;

				return null;
			}
			set { throw new NotSupportedException(); }
		}

		#endregion

		/// <summary>
		/// Read-only view over a resource array. Indexing, Count, CopyTo and enumeration pass
		/// through to the array, while every mutating or searching member, including Contains and
		/// IndexOf, throws NotSupportedException.
		/// </summary>
		internal class ResourceList : IResourceCollection
		{
			IResource[] _resources;

			public ResourceList(IResource[] resources)
			{
				_resources = resources;
			}

			#region IResourceCollection Members

			public void Add(IResource value)
			{
				throw new NotSupportedException();
			}

			public void AddRange(ICollection collection)
			{
				throw new NotSupportedException();
			}

			public void Clear()
			{
				throw new NotSupportedException();
			}

			public bool Contains(IResource value)
			{
				throw new NotSupportedException();
			}

			public void CopyTo(Array array, int index)
			{
				_resources.CopyTo(array, index);
			}

			public IEnumerator GetEnumerator()
			{
				return _resources.GetEnumerator();
			}

			public int IndexOf(IResource value)
			{
				throw new NotSupportedException();
			}

			public void Insert(int index, IResource value)
			{
				throw new NotSupportedException();
			}

			public void Remove(IResource value)
			{
				throw new NotSupportedException();
			}

			public void RemoveAt(int index)
			{
				throw new NotSupportedException();
			}

			public int Count
			{
				get { return _resources.Length; }
			}

			public bool IsSynchronized
			{
				get { return _resources.IsSynchronized; }
			}

			public IResource this[int index]
			{
				get { return _resources[index]; }
				set { throw new NotSupportedException(); }
			}

			public object SyncRoot
			{
				get { return _resources.SyncRoot; }
			}

			#endregion

		}
	}
}
