/*
 * A status bar that hosts child controls and lays them out from its right edge toward the left.
 * Callers reach the children through the Controls property, which returns an IControlCollection
 * adapter instead of the WinForms collection. Each Add or Remove through the adapter calls
 * OnResize again, so the layout is recomputed right away and not only when the bar's size changes.
 * The first control in the collection ends up rightmost, with a gap about as wide as the bar is
 * high kept free at the far right.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace Reflector.Documentation
{
    class ControlStatusBar : System.Windows.Forms.StatusBar, IStatusBar
    {		
        private IControlCollection controls;
        
        public ControlStatusBar()
        {
            controls = new ControlCollectionAdapter(this);
        }

        /// <summary>
        /// Worked example with a 300x22 client area: left starts at 300-22-4 = 274. A first control
        /// 50 wide gets Left 224, and left becomes 220. A second control 30 wide then gets Left
        /// 190. Each control gets Top 4 and Height 16, which leaves a 4-pixel margin above and 2
        /// pixels below.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            Size size = this.ClientSize;
            int left = size.Width - this.ClientSize.Height - 4;

            for (int index = 0; index < Controls.Count; index++)
            {
                Control control = Controls[index];
                control.Top = 4;
                control.Height = this.ClientSize.Height - 6;
                control.Left = left - control.Width;
                left -= control.Width;
                left -= 4;
            }

            base.OnResize(e);
        }

        public IControlCollection Controls
        {
            get { return controls; }
        }
		
        private class ControlCollectionAdapter : IControlCollection, ICollection, IEnumerable
        {
            private ControlStatusBar statusBar;

            public ControlCollectionAdapter(ControlStatusBar statusBar)
            {
                this.statusBar = statusBar;
            }
            
            /// <summary>
            /// The cast to Control reaches the base WinForms collection, because the Controls
            /// property declared here hides it. The call to OnResize afterwards lays the new child
            /// out at once.
            /// </summary>
            public void Add(Control value)
            {
                ((Control)statusBar).Controls.Add(value);
                statusBar.OnResize(EventArgs.Empty);
            }

            public bool Contains(Control control)
            {
                // Control.Contains is true for any descendant of the status bar, not only its
                // direct children.
                return statusBar.Contains(control);
            }

            public void CopyTo(Array dest, int index)
            {
                ((Control)statusBar).Controls.CopyTo(dest, index);
            }

            public IEnumerator GetEnumerator()
            {
                return ((Control)statusBar).Controls.GetEnumerator();
            }

            /// <summary>
            /// Removing a child moves the remaining controls to the right, because the layout is
            /// recomputed.
            /// </summary>
            public void Remove(Control value)
            {
                ((Control)statusBar).Controls.Remove(value);
                statusBar.OnResize(EventArgs.Empty);
            }

            public int Count
            {
                get { return ((Control)statusBar).Controls.Count; }
            }

            public bool IsSynchronized
            {
                get { return false; }
            }
            
            public Control this[int index]
            {
                get { return ((Control)statusBar).Controls[index]; }
            }
            
            public object SyncRoot
            {
                get { return null; }
            }
        }
    }
}
