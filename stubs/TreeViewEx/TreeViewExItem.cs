// Stand-in for the TreeViewEx control library: the item container of TreeViewEx, a WPF TreeViewItem
// whose selection, right-click mark and in-place editing are run by its TreeViewEx.
using System.Reflection;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace System.Windows.Controls
{
    public class TreeViewExItem : TreeViewItem
    {
        private bool _isSelected;
        private bool _isRightClick;
        private TextBox _editor;
        private object _editedHeader;
        private DataTemplate _editedTemplate;

        public TreeViewExItem()
        {
            // Once this item's children have containers, the tree says so (ItemChanged).
            ItemContainerGenerator.StatusChanged += (s, e) =>
            {
                if (ItemContainerGenerator.Status == GeneratorStatus.ContainersGenerated)
                {
                    ParentTreeView?.RaiseItemChanged(this);
                }
            };
        }

        /// <summary>
        /// The data item this container shows.
        /// </summary>
        internal object Item { get; set; }

        /// <summary>
        /// The tree this item belongs to.
        /// </summary>
        public TreeViewEx ParentTreeView
        {
            get
            {
                ItemsControl parent = ItemsControlFromItemContainer(this);
                while (parent != null && !(parent is TreeViewEx))
                {
                    parent = ItemsControlFromItemContainer(parent);
                }
                return parent as TreeViewEx;
            }
        }

        /// <summary>
        /// Marks the right-clicked item (until the next left click in the tree or clearRightItem);
        /// marking one item unmarks the tree's other one.
        /// </summary>
        public bool IsRightClick
        {
            get { return _isRightClick; }
            set
            {
                if (_isRightClick == value)
                {
                    return;
                }
                _isRightClick = value;
                ParentTreeView?.SetRightItem(this, value);
                UpdateLook();
            }
        }

        /// <summary>
        /// Left edge of the item's header (its indent) in the tree's content, scrolling included.
        /// </summary>
        public double Offset
        {
            get
            {
                TreeViewEx tree = ParentTreeView;
                if (tree == null)
                {
                    return 0;
                }
                UIElement header = GetTemplateChild("PART_Header") as UIElement ?? this;
                return header.TranslatePoint(new Point(), tree).X + tree.ScrollPositionX;
            }
        }

        internal void ShowSelected(bool selected)
        {
            _isSelected = selected;
            UpdateLook();
        }

        private void UpdateLook()
        {
            if (_isSelected)
            {
                Background = SystemColors.HighlightBrush;
                Foreground = SystemColors.HighlightTextBrush;
                return;
            }
            ClearValue(ForegroundProperty);
            if (_isRightClick)
            {
                Background = SystemColors.ControlLightBrush;
            }
            else
            {
                ClearValue(BackgroundProperty);
            }
        }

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
            ParentTreeView?.PrepareItem((TreeViewExItem)element, item);
        }

        protected override void OnExpanded(RoutedEventArgs e)
        {
            base.OnExpanded(e);
            ParentTreeView?.RaiseItemExpandChanged(this);
        }

        protected override void OnCollapsed(RoutedEventArgs e)
        {
            base.OnCollapsed(e);
            ParentTreeView?.RaiseItemExpandChanged(this);
        }

        /// <summary>
        /// Shows a text box with the header's text in place of the header.
        /// </summary>
        internal void BeginEdit()
        {
            _editedHeader = Header;
            _editedTemplate = HeaderTemplate;
            TextBox editor = new TextBox { Text = Convert.ToString(Header), MinWidth = 80 };
            editor.KeyDown += Editor_KeyDown;
            editor.LostKeyboardFocus += Editor_LostKeyboardFocus;
            _editor = editor;
            HeaderTemplate = null;
            Header = editor;
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                editor.Focus();
                editor.SelectAll();
            }));
        }

        /// <summary>
        /// Puts the header back. On commit a non-blank text becomes the item's Name (the property the
        /// tree's node items show and return from ToString). Returns whether the edit was committed.
        /// </summary>
        internal bool EndEdit(bool commit)
        {
            string text = _editor.Text;
            _editor.LostKeyboardFocus -= Editor_LostKeyboardFocus;
            _editor = null;
            commit = commit && !string.IsNullOrWhiteSpace(text);
            PropertyInfo name = _editedHeader?.GetType().GetProperty("Name");
            if (commit && name != null && name.CanWrite && name.PropertyType == typeof(string))
            {
                name.SetValue(_editedHeader, text);
            }
            HeaderTemplate = _editedTemplate;
            Header = _editedHeader;
            return commit;
        }

        private void Editor_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                ParentTreeView?.EndEdting();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                ParentTreeView?.CancelEdit();
                e.Handled = true;
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Keys typed into the editor are not the item's (it would expand or collapse on + and -).
            if (!(e.OriginalSource is TextBoxBase))
            {
                base.OnKeyDown(e);
            }
        }

        private void Editor_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            ParentTreeView?.EndEdting();
        }
    }
}
