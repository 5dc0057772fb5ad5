using System;
using System.Collections;
using System.IO;

using Reflector.Common;

namespace Reflector.Documentation
{
	/// <summary>
	/// The entries of a .resources file, read at once, each as an ItemResult. An entry whose
	/// value cannot be read (for example its type cannot be loaded) carries the exception instead.
	/// </summary>
	internal sealed class ResourceSet : IEnumerable
	{
		private ArrayList items = new ArrayList();

		/// <summary>
		/// Content that is not a .resources file throws InvalidOperationException.
		/// </summary>
		public ResourceSet(MemoryStream stream)
		{
			System.Resources.ResourceReader reader;
			try
			{
				reader = new System.Resources.ResourceReader(stream);
			}
			catch (ArgumentException exception)
			{
				throw new InvalidOperationException(exception.Message, exception);
			}
			IDictionaryEnumerator enumerator = reader.GetEnumerator();
			while (enumerator.MoveNext())
			{
				ItemResult item = new ItemResult();
				item.Name = (string) enumerator.Key;
				try
				{
					item.Value = enumerator.Value;
				}
				catch (Exception exception)
				{
					item.SetException(exception);
				}
				this.items.Add(item);
			}
		}

		public IEnumerator GetEnumerator()
		{
			return this.items.GetEnumerator();
		}
	}
}
