/*
 * Parses a small subset of XML from a string into a tree of XmlElement2 nodes, recursing once per
 * nested element. All helpers share one cursor, m_position. PeekChar looks ahead without moving it
 * and returns '\0' past the end, which every scanning loop treats as end of input. Elements may
 * carry double-quoted attributes and either child elements or one text value. Tags opening with
 * '!' or '?' throw NotSupportedException, and no entities are decoded.
 */
using System;

namespace Reflector.Metadata
{
	internal sealed class SimpleXmlParser
	{
		// fields
		private string m_source;
		private int m_position;

		// constructors
		private SimpleXmlParser(string source)
		{
			m_source = source;
		}

		// methods
		public static XmlElement2 Load(string source)
		{
			SimpleXmlParser reader = new SimpleXmlParser(source);
			return reader.Read();
		}

		/// <summary>
		/// Scans up to whitespace, '/', '&lt;', '=', '&gt;' or end of input; returns an empty
		/// string when the cursor already sits on one of these.
		/// </summary>
		private string ReadName()
		{
			int i = m_position;

			while (true)
			{
				switch (PeekChar())
				{
					case '\0':
					case '\t':
					case '\n':
					case '\r':
					case ' ':
					case '/':
					case '<':
					case '=':
					case '>':
						int j = m_position;
						return m_source.Substring(i, j - i);
				}

				ReadChar();
			}
		}

		/// <summary>
		/// Returns the text up to the next '&lt;' without consuming it, or null if input ends
		/// first. The caller has already skipped leading whitespace, so "&lt;a&gt; hi &lt;/a&gt;"
		/// yields "hi ".
		/// </summary>
		private string ReadValue()
		{
			int i = m_position;

			while (true)
			{
				switch (PeekChar())
				{
					case '\0':
						return null;
					case '<':
						int m = m_position;
						return m_source.Substring(i, m - i);
				}

				ReadChar();
			}
		}

		private void ReadWhitespace()
		{
		    while (true)
		    {
		        switch (PeekChar())
		        {
		            case '\t':
		            case '\n':
		            case '\r':
		            case ' ':
		                break;

		            default:
		                return;
		        }

		        ReadChar();
		    }
		}

		/// <summary>
		/// Skips to the next '&lt;' and parses one element. Running out of input first, as with an
		/// empty string, throws NotSupportedException.
		/// </summary>
		private XmlElement2 Read()
        {
            while (m_position < m_source.Length)
            {
                ReadWhitespace();

                if (PeekChar() != '<')
                {
                    // The character is consumed before continue, so a stray non-'<' character
                    // moves this loop forward.
                    if (m_position < m_source.Length)
                    {
                        ReadChar();
                    }
                    continue;
                }

                ReadChar();
                char c = PeekChar();
                
                switch (c)
                {
                    case '!':
                        throw new NotSupportedException();

                    case '?':
                        throw new NotSupportedException();

                    default:
                        XmlElement2 node = new XmlElement2();
                        node.Name = ReadName();
                        ReadAttributes(node);

                        // After its attributes the element either self-closes with '/>' or opens
                        // content with '>'. At end of input neither case matches, and the element
                        // is returned as read so far.
                        switch (PeekChar())
                        {
                            case '/':
                                ReadChar();
                                ReadWhitespace();

                                if (PeekChar() != '>')
                                {
                                    throw new NotSupportedException();
                                }
                                
                                ReadChar();
                                return node;

                            case '>':
                                ReadChar();
                                ReadWhitespace();

                                // Content that begins with a child tag is parsed as elements, and
                                // anything else as text; "<a></a>" gives an empty-string value.
                                if (PeekChar() == '<' && PeekChar(1) != '/')
                                {
                                    ReadNodes(node);
                                }
                                else
                                {
                                    node.Value = ReadValue();
                                }
                                
                                ReadClosing(node.Name);
                                break;
                        }
                        return node;
                }
            }
            
            throw new NotSupportedException();
        }

		/// <summary>
		/// Reads name="value" pairs until '/', '&gt;' or end of input, and a missing '=' throws. A
		/// value that does not open with a double quote is stored as null without consuming
		/// anything.
		/// </summary>
		private void ReadAttributes(XmlElement2 node)
		{
			while (true)
			{
				ReadWhitespace();

				switch (PeekChar())
				{
					case '\0':
					case '/':
					case '>':
						return;
				}

				XmlAttributeItem attribute = new XmlAttributeItem();
				attribute.Name = ReadName();
				ReadWhitespace();

				if (PeekChar() != '=')
				{
					throw new NotSupportedException();
				}

				ReadChar();
				ReadWhitespace();

				attribute.Value = ReadValueString();
				node.Attributes.Add(attribute);
			}
		}

		/// <summary>
		/// Parses sibling elements until '&lt;/' comes next, leaving that closing tag for
		/// ReadClosing.
		/// </summary>
		private void ReadNodes(XmlElement2 node)
		{
		    while (m_position < m_source.Length)
		    {
		        ReadWhitespace();

		        if (PeekChar() == '<' && PeekChar(1) == '/')
		        {
		            return;
		        }

		        XmlElement2 value = Read();
		        node.GetElements().Add(value);
		    }
		}

		/// <summary>
		/// Requires '&lt;/', the exact same name and then '&gt;' with no whitespace before it, so
		/// "&lt;/a &gt;" or a name in different case throws.
		/// </summary>
		private void ReadClosing(string name)
		{
			ReadWhitespace();

			if (PeekChar() != '<')
			{
				throw new NotSupportedException();
			}

			ReadChar();

			if (PeekChar() != '/')
			{
				throw new NotSupportedException();
			}

			ReadChar();

			if (name != ReadName())
			{
				throw new NotSupportedException();
			}

			if (PeekChar() != '>')
			{
				throw new NotSupportedException();
			}

			ReadChar();
		}

		/// <summary>
		/// Returns the text between double quotes and consumes both quotes. An unterminated value
		/// returns null with the cursor left at the end.
		/// </summary>
		private string ReadValueString()
		{
			if (PeekChar() != '"')
			{
				return null;
			}

			ReadChar();
			int i = m_position;

			while (true)
			{
				switch (PeekChar())
				{
					case '\0':
						return null;
					case '"':
						int j = m_position;
						ReadChar();
						return m_source.Substring(i, j - i);
				}

				ReadChar();
			}
		}

		private char PeekChar()
		{
			return PeekChar(0);
		}

		private char PeekChar(int delta)
		{
			if (m_position + delta < m_source.Length)
			{
				return m_source[m_position + delta];
			}

			return '\0';
		}

		/// <summary>
		/// Unlike PeekChar, this has no bounds check, so reading past the end throws.
		/// </summary>
		private char ReadChar()
		{
			return m_source[m_position++];
		}
	}
}
