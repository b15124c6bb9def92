/*
 * Holds the page layers in a bindable list whose order is the drawing order, and can move one item
 * to a new position.
 */
using System.ComponentModel;

namespace OverlayPdfViewer.Core
{
    public class LayerCollection : BindingList<PageLayer>
    {
        public void Move(int oldIndex, int newIndex)
        {
            if (oldIndex == newIndex) return;
            // Equal or out-of-range indices are ignored instead of throwing.
            if (oldIndex < 0 || newIndex < 0 || oldIndex >= Count || newIndex >= Count) return;

            var item = this[oldIndex];

            RemoveAt(oldIndex);
            Insert(newIndex, item);

            ResetBindings();
        }
    }
}
