/*
 * Static helpers that add or insert command-bar buttons, check boxes and menus into an
 * ICommandBarItemCollection, built from a command item and its configured MenuItem. Each helper
 * picks a collection overload by two tests: whether the command item has a key binding other than
 * Keys.None, and whether its ImageName is non-empty, in which case the bitmap is loaded by name
 * through ImageHelper. Every control created here, including submenu entries, runs the command
 * item's Execute handler, on click or, for a location menu without sub-items, on drop-down. Check
 * boxes take their starting state from the menu item's Default text.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Reflector.PowerCommands.Configuration.Addin;
using Reflector.PowerCommands.Common;
using MenuItem = Reflector.PowerCommands.Configuration.Addin.MenuItem;

namespace Reflector.AssemblyLoading
{
    internal static class CommandBarBuilder
    {
        /// <summary>
        /// Appends a button using one of four AddButton overloads: key binding plus image, key
        /// binding only, image only, or text only. A null or empty ImageName means no bitmap is
        /// loaded, and Keys.None means no shortcut is passed.
        /// </summary>
        public static ICommandBarButton AddCommandButton(ICommandBarItemCollection collection, NS056.CommandItem commandItem)
        {
            if (commandItem.KeyBinding != Keys.None)
            {
                if (!string.IsNullOrEmpty(commandItem.ImageName))
                    return collection.AddButton(commandItem.Text, ImageHelper.GetBitmapResource(commandItem.ImageName), new System.EventHandler(commandItem.Execute), commandItem.KeyBinding);
                
                return collection.AddButton(commandItem.Text, new System.EventHandler(commandItem.Execute), commandItem.KeyBinding);
            }

            if (!string.IsNullOrEmpty(commandItem.ImageName))
                return collection.AddButton(commandItem.Text, ImageHelper.GetBitmapResource(commandItem.ImageName), new System.EventHandler(commandItem.Execute));
            
            return collection.AddButton(commandItem.Text, new System.EventHandler(commandItem.Execute));
        }

        /// <summary>
        /// An index of -1 appends the menu and any other index inserts it at that position. Only
        /// the append path can attach an image, because InsertMenu is given just the name and text.
        /// </summary>
        public static ICommandBarMenu AddCommandMenu(ICommandBarItemCollection collection, int index, NS056.CommandItem commandItem, MenuItem menuItem)
        {
            ICommandBarMenu returnValue;
            if (index == -1)
            {
                if (!string.IsNullOrEmpty(commandItem.ImageName))
                    returnValue = collection.AddMenu(commandItem.Name, commandItem.Text, ImageHelper.GetBitmapResource(commandItem.ImageName));
                else
                    returnValue = collection.AddMenu(commandItem.Name, commandItem.Text);
            }
            else
                returnValue = collection.InsertMenu(index, commandItem.Name, commandItem.Text);

            // Every sub-item shares commandItem.Execute as its handler. A CheckBox-type sub-item
            // becomes a check box; any other sub-item becomes a button, with an image only when
            // ImageName is set.
            foreach (MenuItem subMenuItem in menuItem.SubItems)
            {
                if (subMenuItem.ItemType == MenuItemType.CheckBox)
                {
                    ICommandBarCheckBox checkedBox = returnValue.Items.AddCheckBox(subMenuItem.Text);
                    checkedBox.Click += new System.EventHandler(commandItem.Execute);
                    // The Default text is lowered before the comparison, so "Checked" or "CHECKED"
                    // ticks the box and any other non-empty text clears it. A null or empty
                    // Default leaves the box in its initial state.
                    if (!string.IsNullOrEmpty(subMenuItem.Default))
                        checkedBox.Checked = subMenuItem.Default.ToLower() == "checked";
                }
                else if (!string.IsNullOrEmpty(subMenuItem.ImageName))
                    returnValue.Items.AddButton(subMenuItem.Text, ImageHelper.GetBitmapResource(subMenuItem.ImageName), new System.EventHandler(commandItem.Execute));
                else
                    returnValue.Items.AddButton(subMenuItem.Text, new System.EventHandler(commandItem.Execute));
            }
            return returnValue;
        }

        /// <summary>
        /// Label, image and key binding come from the command item; only the checked state comes
        /// from menuItem. The two branches differ only in whether KeyBinding is set.
        /// </summary>
        public static ICommandBarButton AddCommandCheckBox(ICommandBarItemCollection collection, NS056.CommandItem commandItem, MenuItem menuItem)
        {
            ICommandBarButton returnValue;
            if (commandItem.KeyBinding != Keys.None)
            {
                ICommandBarCheckBox checkedBox = collection.AddCheckBox(commandItem.Text);
                checkedBox.Click += new System.EventHandler(commandItem.Execute);
                checkedBox.KeyBinding = commandItem.KeyBinding;
                if (!string.IsNullOrEmpty(commandItem.ImageName))
                    checkedBox.Image = ImageHelper.GetBitmapResource(commandItem.ImageName);
                returnValue = checkedBox;
            }
            else
            {
                ICommandBarCheckBox checkedBox = collection.AddCheckBox(commandItem.Text);
                checkedBox.Click += new System.EventHandler(commandItem.Execute);
                if (!string.IsNullOrEmpty(commandItem.ImageName))
                    checkedBox.Image = ImageHelper.GetBitmapResource(commandItem.ImageName);
                returnValue = checkedBox;
            }
            if (!string.IsNullOrEmpty(menuItem.Default))
                ((ICommandBarCheckBox)returnValue).Checked = menuItem.Default.ToLower() == "checked";

            return returnValue;
        }

        /// <summary>
        /// Inserts at the index and identifier taken from menuLocation, with "&amp;" put before the
        /// text as the Windows access-key marker, so "Tools" becomes "&amp;Tools".
        /// </summary>
        public static ICommandBarMenu AddMenuAtLocation(ICommandBarItemCollection collection, MenuLocation menuLocation, NS056.CommandItem commandItem, MenuItem menuItem)
        {
            ICommandBarMenu returnValue = collection.InsertMenu(menuLocation.Index, menuLocation.Identifier, "&" + commandItem.Text);
            // When sub-items exist, each one becomes a plain button with no image and no check
            // box, unlike in AddCommandMenu. When there are none, Execute is attached to the
            // menu's DropDown event instead and runs each time the menu opens.
            if (menuItem.SubItems.Count > 0)
            {
                foreach (MenuItem subMenuItem in menuItem.SubItems)
                    returnValue.Items.AddButton(subMenuItem.Text, new System.EventHandler(commandItem.Execute));
                return returnValue;
            }
            else
            {
				returnValue.DropDown += new System.EventHandler(commandItem.Execute);
                return returnValue;
            }
        }

        /// <summary>
        /// Uses the same four-way overload choice as AddCommandButton, but places the button at the
        /// given index instead of appending it.
        /// </summary>
        public static ICommandBarButton InsertCommandButton(ICommandBarItemCollection collection, int index, NS056.CommandItem commandItem)
        {
            if (commandItem.KeyBinding != Keys.None)
            {
                if (!string.IsNullOrEmpty(commandItem.ImageName))
                    return collection.InsertButton(index, commandItem.Text, ImageHelper.GetBitmapResource(commandItem.ImageName), new System.EventHandler(commandItem.Execute), commandItem.KeyBinding);
                
                return collection.InsertButton(index, commandItem.Text, new System.EventHandler(commandItem.Execute), commandItem.KeyBinding);
            }

            if (!string.IsNullOrEmpty(commandItem.ImageName))
                return collection.InsertButton(index, commandItem.Text, ImageHelper.GetBitmapResource(commandItem.ImageName), new System.EventHandler(commandItem.Execute));
            
            return collection.InsertButton(index, commandItem.Text, new System.EventHandler(commandItem.Execute));
        }

        /// <summary>
        /// Works like AddCommandCheckBox, except that the check box is inserted at the given index
        /// instead of appended.
        /// </summary>
        public static ICommandBarButton InsertCommandCheckBox(ICommandBarItemCollection collection, int index, NS056.CommandItem commandItem, MenuItem menuItem)
        {
            ICommandBarButton returnValue;
            if (commandItem.KeyBinding != Keys.None)
            {
                ICommandBarCheckBox checkedBox = collection.InsertCheckBox(index, commandItem.Text);
                checkedBox.Click += new System.EventHandler(commandItem.Execute);
                checkedBox.KeyBinding = commandItem.KeyBinding;
                if (!string.IsNullOrEmpty(commandItem.ImageName))
                    checkedBox.Image = ImageHelper.GetBitmapResource(commandItem.ImageName);
                returnValue = checkedBox;
            }
            else
            {
                ICommandBarCheckBox checkedBox = collection.InsertCheckBox(index, commandItem.Text);
                checkedBox.Click += new System.EventHandler(commandItem.Execute);
                if (!string.IsNullOrEmpty(commandItem.ImageName))
                    checkedBox.Image = ImageHelper.GetBitmapResource(commandItem.ImageName);
                returnValue = checkedBox;
            }
            if (!string.IsNullOrEmpty(menuItem.Default))
                ((ICommandBarCheckBox)returnValue).Checked = menuItem.Default.ToLower() == "checked";
            
            return returnValue;
        }
    }
}
