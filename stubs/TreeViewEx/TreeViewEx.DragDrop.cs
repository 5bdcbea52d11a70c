// Stand-in for the TreeViewEx control library: dragging items of a TreeViewEx onto or between items.
// The items take part through the drag and drop node API, found on them by name: CanDrag(), OnDrag(),
// CanDropFormat(string), CanDrop(object), OnDrop(object), CanInsertFormat(int, string),
// CanInsert(int, object), OnInsert(int, object). Items without it are neither dragged nor dropped on.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Controls.DragNDrop;
using System.Windows.Documents;
using System.Windows.Media;

namespace System.Windows.Controls
{
    public partial class TreeViewEx
    {
        private static readonly Type[] NoArgs = Type.EmptyTypes;
        private static readonly Type[] ObjectArg = { typeof(object) };
        private static readonly Type[] StringArg = { typeof(string) };
        private static readonly Type[] IntObjectArgs = { typeof(int), typeof(object) };
        private static readonly Type[] IntStringArgs = { typeof(int), typeof(string) };
        // The item pressed with the left button, dragged once the mouse moves far enough.
        private object _dragItem;
        private Point _dragStart;
        private DropMark _dropMark;

        private static object Call(object target, string name, Type[] types, params object[] args)
        {
            MethodInfo method = target == null ? null : target.GetType().GetMethod(name, types);
            return method == null ? null : method.Invoke(target, args);
        }

        private static bool Can(object target, string name, Type[] types, params object[] args)
        {
            return Call(target, name, types, args) as bool? == true;
        }

        private void StartDrag(object item)
        {
            // A selected item takes the whole selection along, in the order the tree shows it.
            List<object> items = new List<object> { item };
            if (_selectedItems.Contains(item))
            {
                List<object> shown = Containers(this, false).Select(c => c.Item).ToList();
                items = _selectedItems.OrderBy(i => shown.IndexOf(i) < 0 ? int.MaxValue : shown.IndexOf(i)).ToList();
            }
            if (!items.All(i => Can(i, "CanDrag", NoArgs)))
            {
                return;
            }
            DragContent content = new DragContent(items.Select(i => Call(i, "OnDrag", NoArgs) ?? i));
            DragDrop.DoDragDrop(this, new DataObject(DragContent.Format, content), DragDropEffects.Move);
            HideDropMark();
        }

        private class DropTarget
        {
            public object Target;
            // OnInsert's index; unused for a drop onto Target
            public int Index;
            public bool OnTo;
            // the frame of the item dropped onto, or the line where the items go in
            public Rect Mark;
        }

        /// <summary>
        /// Where the dragged items go: the middle of a row drops them onto its item (CanDrop/OnDrop); its
        /// upper or lower part inserts them before or after it into its parent (CanInsert/OnInsert with
        /// the index), below an expanded item as its first children. Before or after a top-level item,
        /// and below the last one, the item above gets OnInsert(-1, ...): the items become a top-level
        /// entry of their own after it.
        /// </summary>
        private DropTarget FindDropTarget(DragEventArgs e, out DragContent content)
        {
            content = e.Data.GetData(DragContent.Format) as DragContent;
            if (content == null || Items.Count == 0)
            {
                return null;
            }
            Point point = e.GetPosition(this);
            TreeViewExItem container = GetTreeViewExItem(point);
            DropTarget drop = new DropTarget { Index = -1 };
            if (container == null)
            {
                drop.Target = Items[Items.Count - 1];
            }
            else
            {
                Rect row = RowOf(container);
                double y = (point.Y - row.Top) / Math.Max(1, row.Height);
                object item = container.Item;
                ItemsControl parent = ItemsControlFromItemContainer(container);
                int index = parent.ItemContainerGenerator.IndexFromContainer(container);
                bool after = y >= 0.5;
                if (y > 0.25 && y < 0.75 && Can(item, "CanDropFormat", StringArg, DragContent.Format) && Can(item, "CanDrop", ObjectArg, content))
                {
                    drop.Target = item;
                    drop.OnTo = true;
                    drop.Mark = row;
                    return drop;
                }
                drop.Mark = new Rect(row.Left, after ? row.Bottom : row.Top, row.Width, 0);
                if (after && container.IsExpanded && container.HasItems)
                {
                    drop.Target = item;
                    drop.Index = 0;
                }
                else if (parent is TreeViewExItem)
                {
                    drop.Target = ((TreeViewExItem)parent).Item;
                    drop.Index = after ? index + 1 : index;
                }
                else
                {
                    drop.Target = after || index == 0 ? item : Items[index - 1];
                }
            }
            if (drop.Index == -1)
            {
                FrameworkElement entry = ItemContainerGenerator.ContainerFromItem(drop.Target) as FrameworkElement;
                if (entry == null)
                {
                    return null;
                }
                drop.Mark = new Rect(0, entry.TranslatePoint(new Point(0, entry.ActualHeight), this).Y, ActualWidth, 0);
            }
            if (!Can(drop.Target, "CanInsertFormat", IntStringArgs, drop.Index, DragContent.Format)
                || !Can(drop.Target, "CanInsert", IntObjectArgs, drop.Index, content))
            {
                return null;
            }
            return drop;
        }

        protected override void OnDragOver(DragEventArgs e)
        {
            base.OnDragOver(e);
            DragContent content;
            DropTarget drop = FindDropTarget(e, out content);
            e.Effects = drop == null ? DragDropEffects.None : DragDropEffects.Move;
            e.Handled = true;
            ShowDropMark(drop);
            // Near the top or bottom edge the tree scrolls.
            double y = e.GetPosition(this).Y;
            if (_scrollViewer != null && y < 16)
            {
                _scrollViewer.LineUp();
            }
            else if (_scrollViewer != null && y > ActualHeight - 16)
            {
                _scrollViewer.LineDown();
            }
        }

        protected override void OnDragLeave(DragEventArgs e)
        {
            base.OnDragLeave(e);
            HideDropMark();
        }

        protected override void OnDrop(DragEventArgs e)
        {
            base.OnDrop(e);
            HideDropMark();
            DragContent content;
            DropTarget drop = FindDropTarget(e, out content);
            if (drop == null)
            {
                return;
            }
            e.Handled = true;
            if (drop.OnTo)
            {
                Call(drop.Target, "OnDrop", ObjectArg, content);
            }
            else
            {
                Call(drop.Target, "OnInsert", IntObjectArgs, drop.Index, content);
            }
        }

        private void ShowDropMark(DropTarget drop)
        {
            if (drop == null)
            {
                HideDropMark();
                return;
            }
            if (_dropMark == null)
            {
                AdornerLayer layer = AdornerLayer.GetAdornerLayer(this);
                if (layer == null)
                {
                    return;
                }
                _dropMark = new DropMark(this);
                layer.Add(_dropMark);
            }
            _dropMark.Show(drop.Mark);
        }

        private void HideDropMark()
        {
            if (_dropMark != null)
            {
                AdornerLayer.GetAdornerLayer(this)?.Remove(_dropMark);
                _dropMark = null;
            }
        }

        // Draws where a drop would go: a frame round the item, or a line where the items go in.
        private class DropMark : Adorner
        {
            private Rect _mark;

            public DropMark(UIElement tree) : base(tree)
            {
                IsHitTestVisible = false;
            }

            public void Show(Rect mark)
            {
                _mark = mark;
                InvalidateVisual();
            }

            protected override void OnRender(DrawingContext drawingContext)
            {
                Pen pen = new Pen(SystemColors.HighlightBrush, 2);
                if (_mark.Height == 0)
                {
                    drawingContext.DrawLine(pen, _mark.TopLeft, _mark.TopRight);
                }
                else
                {
                    drawingContext.DrawRectangle(null, pen, _mark);
                }
            }
        }
    }
}
