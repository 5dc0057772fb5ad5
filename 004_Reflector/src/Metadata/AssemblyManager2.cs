namespace Reflector.Metadata {
	using Reflector.CodeModel;
	using Reflector.EventSupport;

	/// <summary>
	/// This implementation supports synchronization, common storage and management of Assembly objects.
	/// </summary>
	internal class AssemblyManager2 : IAssemblyManager2 {
		#region AssemblyCollection

		/// <summary>
		/// Collection of Assemblies (Not thread-safe version)
		/// </summary>
		private class AssemblyList2 : IAssemblyCollection {
			/// <summary>
			/// Initializes a new instance of Reflector.Metadata.AssemblyManager2.AssemblyList2.
			/// </summary>
			public AssemblyList2( AssemblyManager2 owner ) {
				this.owner = owner;
			}

			/// <summary>
			/// Adds an IAssembly instance to the collection
			/// </summary>
			/// <param name="assembly">The Assembly instance to add</param>
			public void Add( IAssembly assembly ) {
				// Every Add raises AssemblyLoaded, even if the assembly is already in the list.
				methods.Add( assembly );
				owner.OnAssemblyLoaded( );
			}

			/// <summary>
			/// Clears the collection
			/// </summary>
			public void Clear( ) {
				// Removing from the end keeps lower indexes valid. Each removal raises its own
				// unloading and unloaded pair.
				for ( int index = methods.Count - 1; index >= 0; index-- ) {
					RemoveAt( index );
				}
			}

			/// <summary>
			/// Determines if an IAssembly instance is in the collection.
			/// </summary>
			/// <param name="assembly">The assembly instance to check</param>
			/// <returns>returns true if the specified instance is in the collection, false otherwise.</returns>
			public bool Contains( IAssembly assembly ) {
				return methods.Contains( assembly );
			}

			/// <summary>
			/// Copies the collection to the specified array.
			/// </summary>
			/// <param name="array">The destination array</param>
			/// <param name="index">the start index in the destination array</param>
			public void CopyTo( System.Array array, int index ) {
				methods.CopyTo( array, index );
			}

			/// <summary>
			/// Gets an enumerator for the collection
			/// </summary>
			/// <returns>An IEnumerator for the collection</returns>
			public System.Collections.IEnumerator GetEnumerator( ) {
				return methods.GetEnumerator( );
			}

			/// <summary>
			/// Gets the index of the specified assembly in the collection.
			/// </summary>
			/// <param name="assembly">the assembly instance to find</param>
			/// <returns>The index of the instance found, -1 otherwise.</returns>
			public int IndexOf( IAssembly assembly ) {
				return methods.IndexOf( assembly );
			}

			/// <summary>
			/// Inserts an IAssembly at the specified index.
			/// </summary>
			/// <param name="index">the index where the instance is added.</param>
			/// <param name="assembly">the IAssembly instance to add</param>
			public void Insert( int index, IAssembly assembly ) {
				methods.Insert( index, assembly );
				owner.OnAssemblyLoaded( );
			}

			/// <summary>
			/// Removes the specified assembly from the collection.
			/// </summary>
			/// <param name="assembly">The assembly instance to remove</param>
			public void Remove( IAssembly assembly ) {
				// AssemblyUnloading fires while the assembly is still listed, and it fires even if
				// the assembly is not in the list.
				owner.OnAssemblyUnloading( assembly );
				methods.Remove( assembly );
				owner.OnAssemblyUnloaded( );
			}

			/// <summary>
			/// Removes an IAssembly instance from the collection.
			/// </summary>
			/// <param name="index">the index position of the instance to remove</param>
			public void RemoveAt( int index ) {
				IAssembly temp = this [ index ];

				owner.OnAssemblyUnloading( temp );
				methods.RemoveAt( index );
				owner.OnAssemblyUnloaded( );
			}

			/// <summary>
			/// Gets the number of items in the collection.
			/// </summary>
			public int Count {
				get { 
					return methods.Count;
				}
			}

			/// <summary>
			/// Gets a value indicating whether access to the collection is synchronized (thread safe).
			/// </summary>
			public bool IsSynchronized {
				get { 
					return methods.IsSynchronized;
				}
			}

			/// <summary>
			/// Gets or sets the IAssembly instance at the specified index in the collection.
			/// </summary>
			public IAssembly this [ int index ] {
				get {
					return ( IAssembly ) methods [ index ];
				}

				set {
					// Replacing an entry through the indexer raises no load or unload events.
					methods [ index ] = value;
				}
			}

			/// <summary>
			/// Gets an object that can be used to synchronize access to the collection.
			/// </summary>
			public object SyncRoot {
				get { 
					return methods.SyncRoot;
				}
			}

			private AssemblyManager2 owner;
			/// <summary>
			/// Plain ArrayList, so callers needing thread safety must lock on SyncRoot themselves.
			/// </summary>
			private System.Collections.ArrayList methods = new System.Collections.ArrayList( 0 );
		}
		#endregion AssemblyCollection

		/// <summary>
		/// Initializes a new instance of Reflector.Metadata.AssemblyManager2.
		/// </summary>
		public AssemblyManager2( ) {
			assemblies = new AssemblyList2( this );
			resolver = null;
			symbols = false;
		}

		/// <summary>
		/// Loads an Assembly from the specified reference.
		/// </summary>
		/// <param name="reference">Specifies the library to load.</param>
		/// <returns>Returns the loaded assembly, if the reference cannot be found returns null.</returns>
		public IAssembly Load( IAssemblyReference reference, string context ) {
			// Only assemblies whose Status is null or empty are compared, so an assembly with a
			// non-empty Status is never returned here.
			for ( int index = 0; index < assemblies.Count; index++ ) {
				if ( assemblies [ index ].Status == null || assemblies [ index ].Status.Length == 0 ) {
					if ( reference.Equals( assemblies [ index ] ) ) {
						return assemblies [ index ];
					}
				}
			}

			if ( Resolver != null ) {
				// Without a match, the resolver decides. With no resolver set, the result is null.
				return Resolver.Resolve( reference, context );
			}

			return null;
		}

        /// <summary>
        /// Loads an IAssembly instance from the specified assembly file, not referencing the assembly been loaded.
        /// </summary>
        /// <param name="file">The filesystem path of the assembly.</param>
        /// <returns>The IAssembly instance that was loaded.</returns>
		public IAssembly LoadFile( string file ) {
			// A null, empty or whitespace-only path returns null without touching the list.
			if ( file == null || file.Trim( ).Length == 0 ) {
				return null;
			}

			// The file is opened before the list is searched, so identity and location can be
			// compared.
			IAssembly assembly = new Assembly2( this, file );

			for ( int index = 0; index < assemblies.Count; index++ ) {
				if ( assembly.Status == null || assembly.Status.Length == 0 ) {
					if ( assemblies [ index ].Status == null || assemblies [ index ].Status.Length == 0 ) {
						// Matching by identity requires both statuses to be empty.
						if ( assembly.Equals( assemblies [ index ] ) ) {
							return assemblies [ index ];
						}
					}
				}

				// The location is compared case-insensitively, so the same path with different
				// casing returns the listed instance. The new instance is then dropped.
				if ( assembly.Location.ToLower( System.Globalization.CultureInfo.InvariantCulture ) == assemblies [ index ].Location.ToLower( System.Globalization.CultureInfo.InvariantCulture ) ) {
					return assemblies [ index ];
				}
			}

			// Only a new assembly is added, which raises AssemblyLoaded.
			assemblies.Add( assembly );

			return assembly;
		}

		/// <summary>
		/// Raises the AssemblyLoaded event.
		/// </summary>
		protected virtual void OnAssemblyLoaded( ) {
			EventHelper.Raise( this, assemblyLoaded );
		}

		/// <summary>
		/// Raises the AssemblyUnloading event.
		/// </summary>
		protected virtual void OnAssemblyUnloading( IAssembly assembly ) {
			if ( assemblyUnloading != null ) {
				// AssemblyUnloading carries the assembly, so it is raised directly with its own
				// arguments rather than through EventHelper.
				assemblyUnloading( this, new AssemblyEventArgs( assembly ) );
			}
		}

		/// <summary>
		/// Raises the AssemblyUnloaded event.
		/// </summary>
		protected virtual void OnAssemblyUnloaded() {
			EventHelper.Raise( this, assemblyUnloaded );
		}

		/// <summary>
		/// Saves an IAssembly instance to the specified file.
		/// </summary>
		/// <param name="assembly">The IAssembly instance to save.</param>
		/// <param name="file">The filesystem path of the file to save the assembly to.</param>
		public void SaveFile( IAssembly assembly, string file ) {
			AssemblyWriterHelper.WriteAssembly( assembly, file );
		}

		/// <summary>
		/// Unload the specified assembly so that resources are released.
		/// </summary>
		/// <param name="assembly">Specified assembly to unload</param>
		public void Unload( IAssembly assembly ) {
			// The assembly is removed first, so unloading handlers still see it before it is
			// disposed.
			assemblies.Remove( assembly );

			System.IDisposable temp = assembly as System.IDisposable;

			if ( temp != null ) {
				temp.Dispose( );
			}
		}

		/// <summary>
		/// An event that clients can use to be notified whenever an Assembly loaded.
		/// </summary>
		public event System.EventHandler AssemblyLoaded {
			add {
				System.EventHandler handler = ( System.EventHandler ) assemblyLoaded;

				// This is a lock-free subscribe. If another thread changed the handler between the
				// read and the exchange, the loop retries with the value it found.
				while ( true ) {
					System.EventHandler oldValue = handler;
					System.EventHandler newValue = ( System.EventHandler ) System.Delegate.Combine( handler, value );

					handler = System.Threading.Interlocked.CompareExchange( ref assemblyLoaded, newValue, oldValue );

					if ( handler == oldValue ) {
						break;
					}
				}
			}

			remove {
				System.EventHandler handler = ( System.EventHandler ) assemblyLoaded;

				while ( true ) {
					System.EventHandler oldValue = handler;
					// Delegate.Remove returns the list unchanged if value was never subscribed, so
					// the exchange still succeeds and the loop ends.
					System.EventHandler newValue = ( System.EventHandler ) System.Delegate.Remove( handler, value );

					handler = System.Threading.Interlocked.CompareExchange( ref assemblyLoaded, newValue, oldValue );

					if ( handler == oldValue ) {
						break;
					}
				}
			}
		}

		/// <summary>
		/// An event that clients can use to be notified whenever an Assembly is about been unloaded.
		/// </summary>
		public event System.EventHandler<AssemblyEventArgs> AssemblyUnloading {
			add {
				System.EventHandler<AssemblyEventArgs> handler = assemblyUnloading;

				while ( true ) {
					System.EventHandler<AssemblyEventArgs> oldValue = handler;
					System.EventHandler<AssemblyEventArgs> newValue = ( System.EventHandler<AssemblyEventArgs> ) System.Delegate.Combine( handler, value );

					handler = System.Threading.Interlocked.CompareExchange( ref assemblyUnloading, newValue, oldValue );

					if ( handler == oldValue ) {
						break;
					}
				}
			}

			remove {
				System.EventHandler<AssemblyEventArgs> handler = assemblyUnloading;

				while ( true ) {
					System.EventHandler<AssemblyEventArgs> oldValue = handler;
					System.EventHandler<AssemblyEventArgs> newValue = ( System.EventHandler<AssemblyEventArgs> ) System.Delegate.Remove( handler, value );

					handler = System.Threading.Interlocked.CompareExchange( ref assemblyUnloading, newValue, oldValue );

					if ( handler == oldValue ) {
						break;
					}
				}
			}
		}

		/// <summary>
		/// An event that clients can use to be notified whenever an Assembly unloaded.
		/// </summary>
		public event System.EventHandler AssemblyUnloaded {
			add {
				System.EventHandler handler = ( System.EventHandler ) assemblyUnloaded;

				while ( true ) {
					System.EventHandler oldValue = handler;
					System.EventHandler newValue = ( System.EventHandler ) System.Delegate.Combine( handler, value );

					handler = System.Threading.Interlocked.CompareExchange( ref assemblyUnloaded, newValue, oldValue );

					if ( handler == oldValue ) {
						break;
					}
				}
			}

			remove {
				System.EventHandler handler = ( System.EventHandler ) assemblyUnloaded;

				while ( true ) {
					System.EventHandler oldValue = handler;
					System.EventHandler newValue = ( System.EventHandler ) System.Delegate.Remove( handler, value );

					handler = System.Threading.Interlocked.CompareExchange( ref assemblyUnloaded, newValue, oldValue );

					if ( handler == oldValue ) {
						break;
					}
				}
			}
		}

		/// <summary>
		/// Gets the collection of assembly managed by this instance.
		/// </summary>
		public IAssemblyCollection Assemblies {
			get { 
				return assemblies;
			}
		}

		/// <summary>
		/// Gets or sets the comparer used to compare tokens across different instances of assemblies.
		/// </summary>
		public IAssemblyComparer Comparer {
			get {
				return comparer;
			}

			set {
				comparer = value;
			}
		}

		/// <summary>
		/// Gets or sets the resolver used to load assembles on demand.
		/// </summary>
		public IAssemblyResolver Resolver {
			get {
				return resolver;
			}

			set {
				resolver = value;
			}
		}

		
		/// <summary>
		/// Gets or sets a value indicating whether symbols information should be used to create assemblies.
		/// </summary>
		public bool Symbols {
			get {
				return symbols;
			}

			set {
				symbols = value;
			}
		}

		private AssemblyList2 assemblies;
		private IAssemblyResolver resolver;
		/// <summary>
		/// This stays null until a caller assigns it.
		/// </summary>
		private IAssemblyComparer comparer;
		private bool symbols;

		private System.EventHandler assemblyLoaded;
		private System.EventHandler assemblyUnloaded;
		private System.EventHandler<AssemblyEventArgs> assemblyUnloading;
	}
}
