/*
 * Holds writer settings as string key/value pairs. Reads check local values first, then the base
 * configuration, and fall back to an empty string. Values written through the indexer stay local
 * and never reach the base configuration.
 */
using System;
using System.Collections;
using Reflector.CodeModel;

namespace Reflector.Common
{
	internal class LanguageWriterConfiguration : ILanguageWriterConfiguration, ILanguageWriterDelegateConfiguration
	{

		public void SetBaseConfiguration(IConfiguration configuration)
		{
			m_configuration = configuration;
		}

		public string this[string key]
		{
			get
			{
				// A local entry shadows the base value even when it was stored as null, in which
				// case null is returned.
				if (m_values.Contains(key))
				{
					return (string) m_values[key];
				}
				if ((m_configuration != null) && m_configuration.HasProperty(key))
				{
					return m_configuration.GetProperty(key);
				}
				return string.Empty;
			}
			set { m_values[key] = value; }
		}

		public IVisibilityConfiguration Visibility
		{
			get { return m_visibility; }
			set { m_visibility = value; }
		}

		public ILanguageWriterDelegate WriterDelegate
		{
			get { return null; }
		}

		private IDictionary m_values = new Hashtable();
		private IVisibilityConfiguration m_visibility;
		private IConfiguration m_configuration;

	}
}
