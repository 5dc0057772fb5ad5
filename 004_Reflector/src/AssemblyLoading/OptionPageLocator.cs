/*
 * Searches a property page collection in order and returns the first page whose title matches
 * exactly, or whose runtime type is exactly T (subclasses do not match). Both searches return null
 * when nothing matches.
 */
using System;
using Reflector;
using Reflector.CodeModel;

namespace Reflector.AssemblyLoading
{
	internal static class OptionPageLocator
	{
		public static IPropertyPage FindByTitle(IPropertyPageCollection pages, string title)
		{
			foreach (IPropertyPage page in pages)
			{
				if (page.Title == title)
					return page;
			}
			return null;
		}

		public static IPropertyPage FindByType<T>(IPropertyPageCollection pages)
		{
			foreach (IPropertyPage page in pages)
			{
				if (page.GetType().Equals(typeof(T)))
					return page;
			}
			return null;
		}
	}
}
