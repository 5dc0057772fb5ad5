/*
 * A fixed tab model: the constructor stores an image, header text and tag once, and the overridden
 * properties hand them back unchanged, because all three fields are readonly.
 */
using System;
using System.Windows.Media;

namespace Reflector.Application.UserInterface.CustomControls.ViewModel
{
	class DefaultTabModel : AbstractTabModel
	{
		private readonly String m_HeaderDisplayString;
		private readonly object m_Tag;
		private readonly ImageSource m_Type;

		internal DefaultTabModel(ImageSource type, String headerDisplayString, object tag)
		{
			// The image parameter is kept in m_Type and is returned through Image.
			m_Type = type;
			m_HeaderDisplayString = headerDisplayString;
			m_Tag = tag;
		}



		public override string HeaderDisplayString
		{
			get {
				return m_HeaderDisplayString;
			}
		}

		public override ImageSource Image
		{
			get
			{
				return m_Type;
			}
		}

		public override object Tag
		{
			get
			{
				return m_Tag;
			}
		}
	}
}
