// Stand-in for the TreeViewEx control library: what a drag inside a TreeViewEx carries.
using System.Collections.Generic;
using System.Linq;

namespace System.Windows.Controls.DragNDrop
{
    /// <summary>
    /// The dragged items (what each dragged item's OnDrag gave), in the order the tree shows them.
    /// </summary>
    public class DragContent
    {
        internal const string Format = "TreeViewEx.DragContent";

        internal DragContent(IEnumerable<object> items)
        {
            Items = items.ToList();
        }

        public IEnumerable<object> Items { get; private set; }
    }
}
