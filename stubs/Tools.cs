// Stand-in for VSTO's task panes (Microsoft.Office.Tools): a visible pane is a window holding the control.
using System.Collections.Generic;
using System.Windows.Forms;

namespace Microsoft.Office.Tools
{
    public class CustomTaskPane
    {
        private Form _window;

        internal CustomTaskPane(UserControl control, string title)
        {
            Control = control;
            Title = title;
        }

        public UserControl Control { get; private set; }
        public string Title { get; private set; }
        public int Width { get; set; }

        public bool Visible
        {
            get { return _window != null && _window.Visible; }
            set
            {
                if (value && _window == null)
                {
                    // Width is read only when the window is first made. A later change does
                    // nothing here, whereas a docked task pane resizes.
                    _window = new Form { Text = Title, Width = Width > 0 ? Width : 400, Height = 500 };
                    Control.Dock = DockStyle.Fill;
                    _window.Controls.Add(Control);
                    // Closing the window hides the pane, as a task pane's close button does.
                    _window.FormClosing += (s, e) => { e.Cancel = true; _window.Hide(); };
                }
                if (_window != null)
                    _window.Visible = value;
            }
        }

        internal void Dispose()
        {
            if (_window != null)
            {
                _window.Controls.Clear();
                _window.Dispose();
                _window = null;
            }
        }
    }

    public class CustomTaskPaneCollection : List<CustomTaskPane>
    {
        public CustomTaskPane Add(UserControl control, string title)
        {
            CustomTaskPane pane = new CustomTaskPane(control, title);
            Add(pane);
            return pane;
        }

        public new bool Remove(CustomTaskPane pane)
        {
            pane.Dispose();
            return base.Remove(pane);
        }
    }
}
