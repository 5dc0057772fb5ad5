namespace Reflector.Metadata
{
	using System.Collections;

	/// <summary>
	/// The child elements of an XmlElement2, in document order.
	/// </summary>
	internal class XmlElementCollection : IEnumerable
	{
		private ArrayList items = new ArrayList(0);

		public void Add(XmlElement2 item)
		{
			this.items.Add(item);
		}

		public IEnumerator GetEnumerator() =>
			this.items.GetEnumerator();

		public int Count =>
			this.items.Count;

		public XmlElement2 this[int index] =>
			(XmlElement2) this.items[index];
	}
}
