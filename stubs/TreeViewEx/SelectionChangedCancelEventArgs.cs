// Stand-in for the TreeViewEx control library: the arguments of TreeViewEx.OnSelecting.
using System.Collections.Generic;
using System.ComponentModel;

namespace System.Windows.Controls
{
    /// <summary>
    /// A selection change about to happen: the items newly selected and the items no longer selected.
    /// Setting Cancel leaves the selection as it was.
    /// </summary>
    public class SelectionChangedCancelEventArgs : CancelEventArgs
    {
        public SelectionChangedCancelEventArgs(IEnumerable<object> itemsToSelect, IEnumerable<object> itemsToUnSelect)
        {
            ItemsToSelect = itemsToSelect;
            ItemsToUnSelect = itemsToUnSelect;
        }

        public IEnumerable<object> ItemsToSelect { get; private set; }

        public IEnumerable<object> ItemsToUnSelect { get; private set; }
    }
}
