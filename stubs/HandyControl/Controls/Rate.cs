// Stand-in for HandyControl: the rating control that the program's CustomRate derives from; the program calls only UpdateItems.
using System.Windows.Controls;

namespace HandyControl.Controls
{
    public class Rate : ItemsControl
    {
        /// <summary>
        /// Rebuilds the shown items.
        /// </summary>
        protected virtual void UpdateItems()
        {
            Items.Refresh();
        }
    }
}
