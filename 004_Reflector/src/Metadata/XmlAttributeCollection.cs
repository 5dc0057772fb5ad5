/*
 * Keeps XmlAttributeItem objects in insertion order, with lookup by name and collection plumbing
 * passed straight to the inner ArrayList.
 */
namespace Reflector.Metadata
{
    using Reflector.Metadata;
    using System;
    using System.Collections;

    internal class XmlAttributeCollection : ICollection, IEnumerable
    {
        private ArrayList items = new ArrayList(0);

        /// <summary>
        /// No duplicate check is made, so two items may share a name.
        /// </summary>
        public void Add(XmlAttributeItem item)
        {
            this.items.Add(item);
        }

        public void CopyTo(Array array, int index)
        {
            this.items.CopyTo(array, index);
        }

        public IEnumerator GetEnumerator() => 
            this.items.GetEnumerator();

        public int Count =>
            this.items.Count;

        public bool IsSynchronized =>
            this.items.IsSynchronized;

        /// <summary>
        /// A linear scan comparing names with ==, which is ordinal and case-sensitive. It returns
        /// the first match, so a duplicate name hides later items, and it returns null when none
        /// match.
        /// </summary>
        public XmlAttributeItem this[string name]
        {
            get
            {
                for (int i = 0; i < this.items.Count; i++)
                {
                    XmlAttributeItem item = (XmlAttributeItem) this.items[i];
                    if (item.Name == name)
                    {
                        return item;
                    }
                }
                return null;
            }
        }

        public object SyncRoot =>
            this.items.SyncRoot;
    }
}
