// Stand-in for the TreeViewEx control library (a multi-selection tree view, in the form the program
// uses it): the tree control, built on WPF's ItemsControl with TreeViewItem containers.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

[assembly: System.Windows.ThemeInfo(System.Windows.ResourceDictionaryLocation.None, System.Windows.ResourceDictionaryLocation.SourceAssembly)]

namespace System.Windows.Controls
{
    /// <summary>
    /// A tree whose items can be selected several at a time: a click selects one item, Ctrl+click adds or
    /// removes one, Shift+click selects the shown items from the last clicked one. Each change made with
    /// the mouse is announced by OnSelecting first and can be cancelled there; SelectItems sets the
    /// selection without it. Items with an IsExpanded property are expanded and collapsed with their
    /// containers. Dragging items: see TreeViewEx.DragDrop.cs.
    /// </summary>
    public partial class TreeViewEx : ItemsControl
    {
        private readonly ObservableCollection<object> _selectedItems = new ObservableCollection<object>();
        private bool _settingSelection;
        // The last clicked item: where a Shift+click range starts.
        private object _anchorItem;
        // A click on one of several selected items selects it alone on mouse up, unless the items are dragged.
        private object _pendingItem;
        private TreeViewExItem _hoverItem;
        private TreeViewExItem _rightItem;
        private TreeViewExItem _editingItem;
        private ScrollViewer _scrollViewer;

        static TreeViewEx()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(TreeViewEx), new FrameworkPropertyMetadata(typeof(TreeViewEx)));
        }

        public TreeViewEx()
        {
            AllowDrop = true;
            _selectedItems.CollectionChanged += (s, e) =>
            {
                if (!_settingSelection)
                {
                    UpdateSelectionLook();
                }
            };
            ItemContainerGenerator.StatusChanged += (s, e) =>
            {
                if (ItemContainerGenerator.Status == GeneratorStatus.ContainersGenerated)
                {
                    RaiseItemChanged(null);
                }
            };
        }

        /// <summary>
        /// Before the selection changes by mouse; Cancel keeps it as it is.
        /// </summary>
        public event EventHandler<SelectionChangedCancelEventArgs> OnSelecting;

        /// <summary>
        /// The containers of an item's children (null: of the top-level items) have been made.
        /// </summary>
        public event Action<TreeViewExItem> ItemChanged;

        /// <summary>
        /// An in-place edit was committed; the item's Name holds the new text.
        /// </summary>
        public event Action<TreeViewExItem> ItemEndEdting;

        public event Action<TreeViewExItem> ItemEnter;

        public event Action<TreeViewExItem> ItemLeave;

        public event Action<TreeViewExItem> ItemExpandChanged;

        public event ScrollChangedEventHandler ScrollChangedEvent;

        /// <summary>
        /// The selected data items.
        /// </summary>
        public IList SelectedItems
        {
            get { return _selectedItems; }
        }

        public bool onEditing
        {
            get { return _editingItem != null; }
        }

        public double ScrollPositionX
        {
            get { return _scrollViewer == null ? 0 : _scrollViewer.HorizontalOffset; }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (_scrollViewer != null)
            {
                _scrollViewer.ScrollChanged -= ScrollViewer_ScrollChanged;
            }
            _scrollViewer = GetTemplateChild("PART_ScrollViewer") as ScrollViewer;
            if (_scrollViewer != null)
            {
                _scrollViewer.ScrollChanged += ScrollViewer_ScrollChanged;
            }
        }

        private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Scrolling inside an item (the editor's text box) is not the tree's.
            if (e.OriginalSource == _scrollViewer)
            {
                ScrollChangedEvent?.Invoke(this, e);
            }
        }

        public void ScrollToBottom()
        {
            _scrollViewer?.ScrollToBottom();
        }

        #region 容器

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new TreeViewExItem();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is TreeViewExItem;
        }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            PrepareItem((TreeViewExItem)element, item);
        }

        internal void PrepareItem(TreeViewExItem container, object item)
        {
            container.Item = item;
            container.ShowSelected(_selectedItems.Contains(item));
            PropertyInfo expanded = item is TreeViewExItem || item == null ? null : item.GetType().GetProperty("IsExpanded");
            if (expanded != null && expanded.PropertyType == typeof(bool) && expanded.CanWrite)
            {
                container.SetBinding(TreeViewItem.IsExpandedProperty, new Binding("IsExpanded") { Source = item, Mode = BindingMode.TwoWay });
            }
        }

        internal void RaiseItemChanged(TreeViewExItem item)
        {
            ItemChanged?.Invoke(item);
        }

        internal void RaiseItemExpandChanged(TreeViewExItem item)
        {
            ItemExpandChanged?.Invoke(item);
        }

        /// <summary>
        /// The container showing the item, at any depth; null when it has none (e.g. inside a collapsed item).
        /// </summary>
        public TreeViewExItem GetTreeViewItemFor(object item)
        {
            return item == null ? null : FindContainer(this, item);
        }

        private static TreeViewExItem FindContainer(ItemsControl parent, object item)
        {
            TreeViewExItem container = parent.ItemContainerGenerator.ContainerFromItem(item) as TreeViewExItem;
            for (int i = 0; container == null && i < parent.Items.Count; i++)
            {
                ItemsControl child = parent.ItemContainerGenerator.ContainerFromIndex(i) as ItemsControl;
                if (child != null)
                {
                    container = FindContainer(child, item);
                }
            }
            return container;
        }

        /// <summary>
        /// The item whose row is at the point (in this control's coordinates), or null.
        /// </summary>
        public TreeViewExItem GetTreeViewExItem(Point point)
        {
            if (point.X < 0 || point.Y < 0 || point.X >= ActualWidth || point.Y >= ActualHeight
                || (_scrollViewer != null && (point.X >= _scrollViewer.ViewportWidth || point.Y >= _scrollViewer.ViewportHeight)))
            {
                return null;
            }
            foreach (TreeViewExItem container in Containers(this, true))
            {
                Rect row = RowOf(container);
                if (point.Y >= row.Top && point.Y < row.Bottom)
                {
                    return container;
                }
            }
            return null;
        }

        /// <summary>
        /// Every item container made so far, in the order the tree shows them; null when there is none.
        /// </summary>
        public List<TreeViewExItem> GetTreeViewAllItems()
        {
            List<TreeViewExItem> containers = Containers(this, false).ToList();
            return containers.Count > 0 ? containers : null;
        }

        // Containers depth first; shownOnly: only those visible now (inside expanded items).
        private static IEnumerable<TreeViewExItem> Containers(ItemsControl parent, bool shownOnly)
        {
            for (int i = 0; i < parent.Items.Count; i++)
            {
                TreeViewExItem container = parent.ItemContainerGenerator.ContainerFromIndex(i) as TreeViewExItem;
                if (container == null || (shownOnly && !container.IsVisible))
                {
                    continue;
                }
                yield return container;
                if (!shownOnly || container.IsExpanded)
                {
                    foreach (TreeViewExItem child in Containers(container, shownOnly))
                    {
                        yield return child;
                    }
                }
            }
        }

        // The row of an item's header in this control's coordinates: from its top to its first shown child.
        private Rect RowOf(TreeViewExItem container)
        {
            Point top = container.TranslatePoint(new Point(), this);
            double height = container.ActualHeight;
            TreeViewExItem child = container.IsExpanded ? container.ItemContainerGenerator.ContainerFromIndex(0) as TreeViewExItem : null;
            if (child != null && child.IsVisible)
            {
                height = child.TranslatePoint(new Point(), this).Y - top.Y;
            }
            return new Rect(top.X, top.Y, Math.Max(0, ActualWidth - top.X), Math.Max(0, height));
        }

        #endregion

        #region 选择

        /// <summary>
        /// Makes these items (nulls left out) the selection, without OnSelecting.
        /// </summary>
        public void SelectItems(IEnumerable items)
        {
            List<object> list = items == null ? new List<object>() : items.Cast<object>().Where(i => i != null).Distinct().ToList();
            SetSelection(list);
            _anchorItem = list.FirstOrDefault();
        }

        private void SetSelection(List<object> items)
        {
            _settingSelection = true;
            _selectedItems.Clear();
            foreach (object item in items)
            {
                _selectedItems.Add(item);
            }
            _settingSelection = false;
            UpdateSelectionLook();
        }

        private void UpdateSelectionLook()
        {
            foreach (TreeViewExItem container in Containers(this, false))
            {
                container.ShowSelected(_selectedItems.Contains(container.Item));
            }
        }

        // A change by mouse: announced by OnSelecting and made unless cancelled there.
        private void ChangeSelection(List<object> items)
        {
            List<object> toSelect = items.Where(i => !_selectedItems.Contains(i)).ToList();
            List<object> toUnSelect = _selectedItems.Where(i => !items.Contains(i)).ToList();
            if (toSelect.Count == 0 && toUnSelect.Count == 0)
            {
                return;
            }
            SelectionChangedCancelEventArgs e = new SelectionChangedCancelEventArgs(toSelect, toUnSelect);
            OnSelecting?.Invoke(this, e);
            if (!e.Cancel)
            {
                SetSelection(items);
            }
        }

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonDown(e);
            _pendingItem = null;
            _dragItem = null;
            clearRightItem();
            TreeViewExItem container = IsOnControl(e.OriginalSource as DependencyObject) ? null : GetTreeViewExItem(e.GetPosition(this));
            if (container == null)
            {
                return;
            }
            object item = container.Item;
            _dragItem = item;
            _dragStart = e.GetPosition(this);
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            List<object> items = new List<object>();
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0 && _anchorItem != null)
            {
                if (ctrl)
                {
                    items.AddRange(_selectedItems);
                }
                List<object> shown = Containers(this, true).Select(c => c.Item).ToList();
                int to = shown.IndexOf(item);
                int from = shown.IndexOf(_anchorItem);
                if (from < 0)
                {
                    from = to;
                }
                items.AddRange(shown.GetRange(Math.Min(from, to), Math.Abs(to - from) + 1).Where(i => !items.Contains(i)));
                ChangeSelection(items);
                return;
            }
            _anchorItem = item;
            if (ctrl)
            {
                items.AddRange(_selectedItems);
                if (!items.Remove(item))
                {
                    items.Add(item);
                }
                ChangeSelection(items);
            }
            else if (_selectedItems.Contains(item) && _selectedItems.Count > 1)
            {
                _pendingItem = item;
            }
            else
            {
                items.Add(item);
                ChangeSelection(items);
            }
        }

        protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonUp(e);
            if (_pendingItem != null)
            {
                ChangeSelection(new List<object> { _pendingItem });
            }
            _pendingItem = null;
            _dragItem = null;
        }

        // Clicks on buttons (the expander, buttons in a row) and text boxes are theirs, not a selection.
        private bool IsOnControl(DependencyObject source)
        {
            for (DependencyObject d = source; d != null && d != this; d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
            {
                if (d is ButtonBase || d is TextBoxBase)
                {
                    return true;
                }
            }
            return false;
        }

        #endregion

        #region 悬停、右键、编辑

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Point point = e.GetPosition(this);
            SetHoverItem(GetTreeViewExItem(point));
            if (_dragItem != null && e.LeftButton == MouseButtonState.Pressed && _editingItem == null
                && (Math.Abs(point.X - _dragStart.X) >= SystemParameters.MinimumHorizontalDragDistance
                    || Math.Abs(point.Y - _dragStart.Y) >= SystemParameters.MinimumVerticalDragDistance))
            {
                object item = _dragItem;
                _dragItem = null;
                _pendingItem = null;
                StartDrag(item);
            }
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            SetHoverItem(null);
        }

        private void SetHoverItem(TreeViewExItem item)
        {
            if (item == _hoverItem)
            {
                return;
            }
            TreeViewExItem old = _hoverItem;
            _hoverItem = item;
            if (old != null)
            {
                ItemLeave?.Invoke(old);
            }
            if (item != null)
            {
                ItemEnter?.Invoke(item);
            }
        }

        internal void SetRightItem(TreeViewExItem item, bool isRightClick)
        {
            if (isRightClick)
            {
                TreeViewExItem old = _rightItem;
                _rightItem = item;
                if (old != null && old != item)
                {
                    old.IsRightClick = false;
                }
            }
            else if (_rightItem == item)
            {
                _rightItem = null;
            }
        }

        /// <summary>
        /// Takes the right-click mark off its item.
        /// </summary>
        public void clearRightItem()
        {
            if (_rightItem != null)
            {
                _rightItem.IsRightClick = false;
            }
        }

        /// <summary>
        /// Edits the item's text in place; Enter or leaving the box commits (ItemEndEdting), Esc cancels.
        /// </summary>
        public void EditItem(TreeViewExItem item)
        {
            EndEdting();
            if (item == null)
            {
                return;
            }
            _editingItem = item;
            item.BeginEdit();
        }

        /// <summary>
        /// Commits the edit in progress, if any.
        /// </summary>
        public void EndEdting()
        {
            TreeViewExItem item = _editingItem;
            if (item == null)
            {
                return;
            }
            _editingItem = null;
            if (item.EndEdit(true))
            {
                ItemEndEdting?.Invoke(item);
            }
        }

        internal void CancelEdit()
        {
            TreeViewExItem item = _editingItem;
            if (item == null)
            {
                return;
            }
            _editingItem = null;
            item.EndEdit(false);
        }

        #endregion
    }
}
