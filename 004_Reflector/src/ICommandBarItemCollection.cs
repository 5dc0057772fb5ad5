/*
 * An ordered, non-generic collection of command-bar items with factory helpers. The Add and Insert
 * helpers create a button, check box, combo box, menu or separator. Add helpers place the new item
 * at the end, and Insert helpers place it at a given index. Each helper returns the item typed by
 * its kind, so callers can keep configuring it.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace Reflector
{
    public interface ICommandBarItemCollection : ICollection, IEnumerable
    {
        void Add(ICommandBarItem value);
        /// <summary>
        /// The four AddButton overloads differ only in whether an image and a key binding are
        /// supplied; each one takes the click handler.
        /// </summary>
        ICommandBarButton AddButton(string caption, EventHandler clickHandler);
        ICommandBarButton AddButton(string caption, Image image, EventHandler clickHandler);
        ICommandBarButton AddButton(string caption, EventHandler clickHandler, Keys keyBinding);
        ICommandBarButton AddButton(string caption, Image image, EventHandler clickHandler, Keys keyBinding);
        /// <summary>
        /// Check boxes take no click handler here; their state lives in Checked on the returned
        /// item.
        /// </summary>
        ICommandBarCheckBox AddCheckBox(string caption);
        ICommandBarCheckBox AddCheckBox(string caption, Image image);
        ICommandBarCheckBox AddCheckBox(string caption, Keys keyBinding);
        ICommandBarCheckBox AddCheckBox(string caption, Image image, Keys keyBinding);
        /// <summary>
        /// Wraps a WinForms ComboBox that the caller supplies.
        /// </summary>
        ICommandBarComboBox AddComboBox(string caption, ComboBox comboBox);
        ICommandBarMenu AddMenu(string identifier, string caption);
        ICommandBarMenu AddMenu(string identifier, string caption, Image image);
        void AddRange(ICollection values);
        ICommandBarSeparator AddSeparator();
        void Clear();
        bool Contains(ICommandBarItem item);
        int IndexOf(ICommandBarItem item);
        void Insert(int index, ICommandBarItem value);
        ICommandBarButton InsertButton(int index, string caption, EventHandler clickHandler);
        ICommandBarButton InsertButton(int index, string caption, Image image, EventHandler clickHandler);
        ICommandBarButton InsertButton(int index, string caption, EventHandler clickHandler, Keys keyBinding);
        ICommandBarButton InsertButton(int index, string caption, Image image, EventHandler clickHandler, Keys keyBinding);
        /// <summary>
        /// Check boxes have only a caption-only insert variant, and InsertMenu has no image
        /// overload.
        /// </summary>
        ICommandBarCheckBox InsertCheckBox(int index, string caption);
        ICommandBarMenu InsertMenu(int index, string identifier, string caption);
        ICommandBarSeparator InsertSeparator(int index);
        void Remove(ICommandBarItem item);
        void RemoveAt(int index);

        ICommandBarItem this[int index] { get; }
    }
}
