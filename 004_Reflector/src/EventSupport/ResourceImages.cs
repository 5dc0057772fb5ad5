/*
 * Caches images decoded from an assembly's embedded manifest resources, at two levels. ForAssembly
 * keeps one ResourceImages per assembly under the static lockObject, and each instance keeps one
 * Image per resource path under its own syncObject. Each decoded image's source stream is stored
 * next to it in streams, because Image.FromStream needs that stream to stay open for as long as
 * the image is used.
 */
namespace Reflector.EventSupport
{
	using System.Collections.Generic;
	using System.Drawing;
	using System.Reflection;

	class ResourceImages
	{
		/// <summary>
		/// Created lazily on the first ForAssembly call, inside the lock, so concurrent first calls
		/// share one dictionary.
		/// </summary>
		private static IDictionary<Assembly, ResourceImages> cache = null;

		public static ResourceImages ForAssembly(Assembly assembly)
		{
			lock (lockObject)
			{
				if (cache == null)
				{
					cache = new Dictionary<Assembly, ResourceImages>();
				}

				ResourceImages value;
				if (!cache.TryGetValue(assembly, out value))
				{
					value = new ResourceImages(assembly);
					cache[assembly] = value;
				}

				return value;
			}
		}

		private Assembly assembly;
		private IDictionary<string, Image> icons;
		private IDictionary<string, System.IO.Stream> streams;

		protected ResourceImages(Assembly assembly)
		{
			this.assembly = assembly;
			this.icons = new Dictionary<string, Image>();
			this.streams = new Dictionary<string, System.IO.Stream>();
		}

		public Image this[string path]
		{
			get
			{
				lock (syncObject)
				{
					Image image;
					// A path with no matching resource leaves image null and caches nothing, so
					// each later lookup of that path calls GetManifestResourceStream again and
					// returns null again.
					if (!this.icons.TryGetValue(path, out image))
					{
						System.IO.Stream stream = this.assembly.GetManifestResourceStream(path);
						if (stream != null)
						{
							image = Image.FromStream(stream);
							this.icons[path] = image;
							this.streams[path] = stream;
						}
					}

					return image;
				}
			}
		}

		#region data

		readonly private object syncObject = new object();
		static readonly object lockObject = new object();
		#endregion
	}
}
