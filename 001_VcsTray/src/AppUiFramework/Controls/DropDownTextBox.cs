// QueryPanel edits its query in a text box whose drop-down lists the query history. Picking an
// entry puts it in the box.
using System;
using System.Collections.Generic;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace AppUiFramework.Controls
{
    public class DropDownTextBox : TextBox
    {
        public ContextMenu DropDown { get { return mDropDown; } }

        /// <summary>
        /// Styles are looked up as for TextBox, so this subclass looks like a plain text box.
        /// </summary>
        protected override Type StyleKeyOverride { get { return typeof(TextBox); } }

        public DropDownTextBox(string text, ContextMenu dropDown)
        {
            mDropDown = dropDown;
            Text = text;
            // Using the same menu as the context menu lets a right click open the list, as
            // Alt+Down does.
            ContextMenu = dropDown;
        }

        public void FillItems(IEnumerable<string> items)
        {
            // The old entries are removed first. Each new entry gets the click handler that copies
            // its header into the box.
            mDropDown.Items.Clear();

            foreach (string item in items)
            {
                MenuItem menuItem = new MenuItem();
                menuItem.Header = item;
                menuItem.Click += MenuItem_Click;
                mDropDown.Items.Add(menuItem);
            }
        }

        public int IndexOfItem(string item)
        {
            for (int i = 0; i < mDropDown.Items.Count; i++)
            {
                // This compares against each entry's Header string. It returns -1 when no entry
                // matches.
                if (item.Equals(((MenuItem)mDropDown.Items[i]).Header as string))
                    return i;
            }

            return -1;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Alt+Down opens the list. The event is marked handled so the base text box does not
            // also act on the key.
            if (e.Key == Key.Down && e.KeyModifiers == KeyModifiers.Alt)
            {
                mDropDown.Open(this);
                e.Handled = true;
                return;
            }

            base.OnKeyDown(e);
        }

        void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            string text = (string)((MenuItem)sender).Header;
            Text = text;
            // The caret goes to the end of the text that was put in the box.
            CaretIndex = text.Length;
        }

        readonly ContextMenu mDropDown;
    }
}
