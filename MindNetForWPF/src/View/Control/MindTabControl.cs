/*
 * Tab control for open maps: a horizontal strip of MindTabItem tabs sits above a ContentPresenter
 * that shows the Content. It keeps its own list of items and the selected index, and listens to
 * each tab's Selecting and Closing events. It rebuilds the strip whenever the list changes and
 * reports changes through SelectionChanged and ItemChanged. The strip lives in a ScrollViewer
 * created once, which is placed into the template's PART_StripHost border when the template is
 * applied.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace MindNetForWPF.View.Control
{
    /// <summary>
    /// 导图标签页：上方是标签栏，下方是内容（画布）。
    /// Visibility 只控制标签栏，内容一直显示；没有标签时调用方把标签栏隐藏。
    /// </summary>
    public class MindTabControl : ContentControl
    {
        public delegate void DeleWork();

        /// <summary>
        /// 用户关闭了一个标签（标签数量变化）
        /// </summary>
        public event DeleWork ItemChanged;

        public event SelectionChangedEventHandler SelectionChanged;

        private readonly List<MindTabItem> items = new List<MindTabItem>();
        private readonly StackPanel strip = new StackPanel { Orientation = Orientation.Horizontal };
        private readonly ScrollViewer stripScroll;
        /// <summary>
        /// -1 while nothing is selected; otherwise it matches the item whose IsSelected is true.
        /// </summary>
        private int selectedIndex = -1;

        public MindTabControl()
        {
            stripScroll = new ScrollViewer
            {
                Content = strip,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Background = new SolidColorBrush(Color.FromRgb(0xEF, 0xF0, 0xF1)),
                Padding = new Thickness(8, 2, 8, 0)
            };
            // Turns the wheel into horizontal scrolling. A positive delta of 120 moves the view
            // 120 units back toward the left end.
            stripScroll.PreviewMouseWheel += (s, e) => stripScroll.ScrollToHorizontalOffset(stripScroll.HorizontalOffset - e.Delta);

            FrameworkElementFactory dock = new FrameworkElementFactory(typeof(DockPanel));
            FrameworkElementFactory stripHost = new FrameworkElementFactory(typeof(Border), "PART_StripHost");
            stripHost.SetValue(DockPanel.DockProperty, Dock.Top);
            dock.AppendChild(stripHost);
            // This is the last child of the DockPanel, so it fills the space under the strip.
            dock.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            Template = new ControlTemplate(typeof(MindTabControl)) { VisualTree = dock };
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // A visual can have only one parent, so when the template is applied again the scroll
            // viewer is detached from its old host before it moves.
            if (GetTemplateChild("PART_StripHost") is Border host && host.Child != stripScroll)
            {
                if (stripScroll.Parent is Border oldHost)
                {
                    oldHost.Child = null;
                }
                host.Child = stripScroll;
            }
        }

        public List<MindTabItem> Items => items;

        /// <summary>
        /// 标签栏的显示状态（内容不受影响）
        /// </summary>
        public new Visibility Visibility
        {
            get => stripScroll.Visibility;
            set => stripScroll.Visibility = value;
        }

        /// <summary>
        /// 选中的标签序号，-1 表示没有选中；选中的标签变化时发出 SelectionChanged
        /// </summary>
        public int SelectedIndex
        {
            get => selectedIndex;
            // Any out-of-range value, -1 included, deselects every tab.
            set => Select(value >= 0 && value < items.Count ? items[value] : null);
        }

        /// <summary>
        /// 用新的标签替换全部标签，不选中任何一个
        /// </summary>
        public void SetTabItems(List<MindTabItem> tabItems)
        {
            // The old tabs are unhooked, so their clicks no longer reach this control.
            foreach (MindTabItem item in items)
            {
                item.Selecting -= Item_Selecting;
                item.Closing -= Item_Closing;
                item.IsSelected = false;
            }
            items.Clear();
            items.AddRange(tabItems);
            foreach (MindTabItem item in items)
            {
                item.Selecting += Item_Selecting;
                item.Closing += Item_Closing;
                item.IsSelected = false;
            }
            // Reset directly, so SelectionChanged is not raised even if a tab was selected before.
            selectedIndex = -1;
            RefreshStrip();
        }

        /// <summary>
        /// 把已有的标签移到最前面并选中
        /// </summary>
        public void MoveItemToFirst(MindTabItem tabItem)
        {
            // A tab that is not in the list is ignored.
            if (!items.Remove(tabItem))
            {
                return;
            }
            items.Insert(0, tabItem);
            RefreshStrip();
            Select(tabItem);
            stripScroll.ScrollToLeftEnd();
        }

        public void Hide()
        {
            Visibility = Visibility.Collapsed;
        }

        private void RefreshStrip()
        {
            // Clearing first detaches every tab, because a tab can sit in only one panel.
            strip.Children.Clear();
            foreach (MindTabItem item in items)
            {
                strip.Children.Add(item);
            }
        }

        private void Select(MindTabItem tabItem)
        {
            MindTabItem oldItem = null;
            // Notes the previously selected tab while setting the flags, so afterwards only the
            // given tab, or none for null, is selected.
            foreach (MindTabItem item in items)
            {
                if (item.IsSelected)
                {
                    oldItem = item;
                }
                item.IsSelected = item == tabItem;
            }
            selectedIndex = tabItem == null ? -1 : items.IndexOf(tabItem);
            // Raised only on a real change. The arguments list the old tab as removed and the new
            // one as added, and the event is invoked directly rather than routed.
            if (oldItem != tabItem)
            {
                List<object> removed = new List<object>();
                List<object> added = new List<object>();
                if (oldItem != null)
                {
                    removed.Add(oldItem);
                }
                if (tabItem != null)
                {
                    added.Add(tabItem);
                }
                SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(Selector.SelectionChangedEvent, removed, added));
            }
        }

        private void Item_Selecting(MindTabItem item)
        {
            Select(item);
        }

        private void Item_Closing(MindTabItem item)
        {
            item.Selecting -= Item_Selecting;
            item.Closing -= Item_Closing;
            bool wasSelected = item.IsSelected;
            item.IsSelected = false;
            items.Remove(item);
            RefreshStrip();
            // Closing the selected tab leaves nothing selected, without raising SelectionChanged.
            // Otherwise the index is looked up again because it may have shifted: with A, B, C and
            // C selected, closing A turns 2 into 1.
            selectedIndex = wasSelected ? -1 : items.FindIndex(i => i.IsSelected);
            ItemChanged?.Invoke();
        }
    }
}
