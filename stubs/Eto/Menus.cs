// Stand-in for Eto.Forms menus (the UI toolkit Krill's panels use); see README "Stand-ins".
// Nobody is at a screen: ContextMenu.Show raises Opening and PerformClick presses an item.
using System.Collections.ObjectModel;
using Eto.Drawing;

namespace Eto.Forms
{
    public abstract class MenuItem : Widget
    {
        public string Text { get; set; }
        public bool Enabled { get; set; } = true;

        public event EventHandler<EventArgs> Click;

        // Host hook: the item is chosen (a disabled item does not respond).
        public void PerformClick()
        {
            if (Enabled) Click?.Invoke(this, EventArgs.Empty);
        }
    }

    public class ButtonMenuItem : MenuItem
    {
        public Image Image { get; set; }
    }

    public class SeparatorMenuItem : MenuItem
    {
    }

    public class ContextMenu : Widget
    {
        public Collection<MenuItem> Items { get; } = new Collection<MenuItem>();

        public event EventHandler<EventArgs> Opening;

        // Host hook: the menu opens (its owner raises Opening, which Krill uses to fill the items).
        public void Show(Control relativeTo = null) => Opening?.Invoke(this, EventArgs.Empty);
    }
}
