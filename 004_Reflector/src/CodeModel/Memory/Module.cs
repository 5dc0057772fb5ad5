/*
 * Models a module of an assembly in memory: its name, location, version GUID, target runtime and
 * PE flags. It also holds collections of attributes, types, references and unmanaged resources,
 * each created on first read. The namespace view is built from the type collection by
 * NamespaceBuilder.Convert and cached. Once the type collection exists, its CollectionChanged
 * event clears that cache, so the next read rebuilds it. Building the view and clearing the cache
 * both take one static lock shared by all Module instances.
 */
using System;
using System.Xml.Serialization;
using Reflector.Collections;

namespace Reflector.CodeModel.Memory
{
	public class Module : IModule2, IComparable
	{
		/// <summary>
		/// Because this field is static, namespace rebuilds and cache clears in every module wait
		/// on this one object.
		/// </summary>
		private static readonly object syncRoot = new object();
		private IAssembly assembly;
		private string location;
		private string name;
		private Guid version;
		private string targetRuntimeVersion;
		private int fileAlignment;
		private ICustomAttributeCollection attributes;
		private ITypeDeclarationCollection2 types;
		private INamespaceCollection namespaces;
		private IAssemblyReferenceCollection assemblyReferences;
		private IModuleReferenceCollection moduleReferences;
		private IUnmanagedResourceCollection unmanagedResources;
		private bool pe32plus;
		private bool required32Bit;
		private bool itanium;

		public int CompareTo(object obj)
		{
			// Accepts any IModuleReference and orders by Name using string comparison. Anything
			// else, including null, raises ArgumentException.
			IModuleReference mdle = obj as IModuleReference;
			if (mdle == null)
			{
				throw new ArgumentException("Argument must be module name", "obj");
			}
			return this.Name.CompareTo(mdle.Name);
		}

		public IModule Resolve()
		{
			// A module resolves to itself.
			return this;
		}

		public IAssembly Assembly
		{
			get { return this.assembly; }
			set
			{
				// Assigns only when a different object is given, and nothing else follows the
				// assignment.
				if(!object.ReferenceEquals(this.assembly, value))
				{
					this.assembly = value;
				}
			}
		}

		public IAssemblyReferenceCollection AssemblyReferences
		{
			get
			{
				if (this.assemblyReferences == null)
				{
					this.assemblyReferences = new AssemblyReferenceCollection();
				}
				return this.assemblyReferences;
			}
		}

		public ICustomAttributeCollection Attributes
		{
			get
			{
				if (this.attributes == null)
				{
					this.attributes = new CustomAttributeCollection();
				}
				return this.attributes;
			}
		}

		public IModule Context
		{
			// Reading always gives null, and setting throws NotSupportedException.
			get { return null; }
			set { throw new NotSupportedException("Unable to set context of lazy loaded module."); }
		}

		public int FileAlignment
		{
			get { return this.fileAlignment; }
			set { this.fileAlignment = value; }
		}

		public bool Itanium
		{
			get { return this.itanium; }
			set { this.itanium = value; }
		}

		public string Location
		{
			get { return this.location; }
			set
			{
				if (this.location != value)
				{
					this.location = value;
				}
			}
		}

		public IModuleReferenceCollection ModuleReferences
		{
			get
			{
				if (this.moduleReferences == null)
				{
					this.moduleReferences = new ModuleReferenceCollection();
				}
				return this.moduleReferences;
			}
		}

		public string Name
		{
			get { return this.name; }
			set
			{
				if (this.name != value)
				{
					this.name = value;
				}
			}
		}

		public INamespaceCollection Namespaces
		{
			get
			{
				lock (syncRoot)
				{
					if (this.namespaces == null)
					{
						// Rebuilds only when the cache is null: its starting state, and its state
						// after any change to the type collection.
						this.namespaces = NamespaceBuilder.Convert(this.types);
					}
					return this.namespaces;
				}
			}
		}

		void HandleTypesCollectionChanged(object sender, EventArgs args)
		{
			lock (syncRoot)
			{
				this.namespaces = null;
			}
		}

		public bool Pe32Plus
		{
			get { return this.pe32plus; }
			set { this.pe32plus = value; }
		}

		public bool Required32Bit
		{
			get { return this.required32Bit; }
			set { this.required32Bit = value; }
		}

		public string TargetRuntimeVersion
		{
			get { return this.targetRuntimeVersion; }
			set { this.targetRuntimeVersion = value; }
		}

		public ITypeDeclarationCollection Types
		{
			get
			{
				if (this.types == null)
				{
					this.types = new TypeDeclarationCollection();
					// The handler is attached here, when the collection is created, so every later
					// change to the types clears the cached namespaces.
					this.types.CollectionChanged += new EventHandler(this.HandleTypesCollectionChanged);
				}
				return this.types;
			}
		}

		public IUnmanagedResourceCollection UnmanagedResources
		{
			get
			{
				if (this.unmanagedResources == null)
				{
					this.unmanagedResources = new UnmanagedResourceCollection();
				}
				return this.unmanagedResources;
			}
		}

		public Guid Version
		{
			get { return this.version; }
			set
			{
				if (this.version != value)
				{
					this.version = value;
				}
			}
		}

	}
}
