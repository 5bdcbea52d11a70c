/*
 * Shows a paged list of formula suggestions, nine rows per page, built entirely in code. Setting
 * latexItems or calling LoadData resets the list to the first page and rebuilds the rows, and
 * ResponseHotkey or a row click then picks an item or turns the page. Picking an item raises
 * AssociateFormClose, strips the replace characters from the item and publishes it through the
 * event aggregator's AssociateSelectedEvent. After a page change, the new content size is measured
 * and reported through UpdateSize so the host can resize its window.
 */
using Infrastucture;
using MindNetCommon.FormAndCtrls;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace WPFControls
{
    /// <summary>
    /// 公式联想列表：每页最多 9 项，Ctrl+1~9（热键 1~9）或点击选定一项，PageUp（10）/PageDown（11）翻页。
    /// 选定的一项由 AssociateSelectedEvent 交给正在编辑的节点插入。
    /// </summary>
    public class FormulaSelectControl : UserControl
    {
        public delegate void DelegateUpdateSize(int width, int height);
        public delegate void HideAssociateForm();
        public delegate MessageBoxResult DelegateMessageBox(string message, string detail);

        /// <summary>
        /// 翻页后内容大小改变
        /// </summary>
        public event DelegateUpdateSize UpdateSize;
        /// <summary>
        /// 请求关闭联想窗口
        /// </summary>
        public event HideAssociateForm AssociateFormClose;
        /// <summary>
        /// 询问框，由宿主提供
        /// </summary>
        public event DelegateMessageBox CustomMessageBox;

        /// <summary>
        /// Rows per page; hotkeys 1 to PageSize map to rows, so a value above 9 would collide with
        /// the paging hotkeys 10 and 11.
        /// </summary>
        private const int PageSize = 9;

        private readonly StackPanel itemsPanel = new StackPanel();
        private readonly TextBlock pageText = new TextBlock { Foreground = Brushes.Gray, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        private readonly Border panel;
        private List<Associate> items = new List<Associate>();
        /// <summary>
        /// Zero-based current page; the first row on screen is items[pageIndex * PageSize].
        /// </summary>
        private int pageIndex;

        public FormulaSelectControl()
        {
            TextBlock closeText = new TextBlock { Text = "×", FontSize = 14, Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center, ToolTip = "关闭" };
            closeText.MouseLeftButtonUp += CloseText_MouseLeftButtonUp;
            DockPanel hintBar = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
            DockPanel.SetDock(closeText, Dock.Right);
            hintBar.Children.Add(closeText);
            hintBar.Children.Add(pageText);

            StackPanel content = new StackPanel();
            content.Children.Add(itemsPanel);
            content.Children.Add(hintBar);
            panel = new Border
            {
                Background = Brushes.White,
                BorderBrush = Brushes.LightGray,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6),
                Effect = new DropShadowEffect { BlurRadius = 8, ShadowDepth = 1, Opacity = 0.3 },
                Child = content,
            };
            // 四周各留 10，与窗口“内容 + 20”的大小相配，放阴影
            Padding = new Thickness(10);
            Content = panel;
        }

        /// <summary>
        /// 联想项；设置后回到第一页
        /// </summary>
        public List<Associate> latexItems
        {
            get { return items; }
            set
            {
                // Every assignment resets to page 0, even when the same list is assigned again.
                items = value;
                pageIndex = 0;
                ShowPage();
            }
        }

        /// <summary>
        /// 载入联想项，width、height 返回内容（不含四周留白）的大小
        /// </summary>
        public void LoadData(List<Associate> datas, ref int width, ref int height, bool isStudentVersion)
        {
            latexItems = datas;
            // The inner panel is measured rather than the control, so the returned size leaves out
            // the 10-unit Padding set in the constructor.
            MeasureContent(out width, out height);
        }

        /// <summary>
        /// 热键 1~9 选定本页对应项，10 上一页，11 下一页
        /// </summary>
        public void ResponseHotkey(int hotkey)
        {
            // Example: on the second page (pageIndex 1), hotkey 3 selects items[1*9+3-1] =
            // items[11]. A hotkey past the end of a short last page does nothing.
            if (hotkey >= 1 && hotkey <= PageSize)
            {
                int index = pageIndex * PageSize + hotkey - 1;
                if (index < items.Count)
                {
                    SelectItem(items[index]);
                }
            }
            else if (hotkey == 10 && pageIndex > 0)
            {
                // Page up is ignored on the first page, and page down works only if the next page
                // has an item. With 18 items and pageIndex 1, (1+1)*9 = 18 is not below 18, so
                // there is no third page.
                pageIndex--;
                ShowPage();
                // The size is measured again because a shorter last page changes the panel's
                // height.
                RaiseUpdateSize();
            }
            else if (hotkey == 11 && (pageIndex + 1) * PageSize < items.Count)
            {
                pageIndex++;
                ShowPage();
                RaiseUpdateSize();
            }
        }

        private void ShowPage()
        {
            // Rows are rebuilt on each call, and each click handler captures its own loop item, so
            // a click selects that row's item.
            itemsPanel.Children.Clear();
            int start = pageIndex * PageSize;
            for (int i = start; i < items.Count && i < start + PageSize; i++)
            {
                Associate item = items[i];
                StackPanel row = new StackPanel { Orientation = Orientation.Horizontal, Background = Brushes.Transparent, Cursor = Cursors.Hand };
                // Numbers restart at 1 on each page, which matches Ctrl+1 to 9.
                row.Children.Add(new TextBlock { Text = (i - start + 1) + ".", Foreground = Brushes.Gray, Width = 18 });
                // The replace character is removed only from the displayed text; the item itself
                // is changed later, in SelectItem.
                row.Children.Add(new TextBlock { Text = (item.latex ?? "").Replace(Associate.ReplaceChar, ""), FontFamily = new FontFamily("Consolas") });
                row.MouseEnter += (s, e) => row.Background = new SolidColorBrush(Color.FromRgb(0xE5, 0xF1, 0xFB));
                row.MouseLeave += (s, e) => row.Background = Brushes.Transparent;
                row.MouseLeftButtonUp += (s, e) => SelectItem(item);
                itemsPanel.Children.Add(row);
            }
            // Ceiling division: 10 items give (10+8)/9 = 2 pages, 9 items give 1 and 0 items give
            // 0, and the paging hint is shown only for more than one page.
            int pageCount = (items.Count + PageSize - 1) / PageSize;
            pageText.Text = "Ctrl+数字选择" + (pageCount > 1 ? string.Format("  PgUp/PgDn翻页 {0}/{1}", pageIndex + 1, pageCount) : "");
        }

        private void MeasureContent(out int width, out int height)
        {
            // An unconstrained measure gives the natural size of the current page, which is then
            // rounded up to whole pixels.
            panel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            width = (int)Math.Ceiling(panel.DesiredSize.Width);
            height = (int)Math.Ceiling(panel.DesiredSize.Height);
        }

        private void RaiseUpdateSize()
        {
            MeasureContent(out int width, out int height);
            UpdateSize?.Invoke(width, height);
        }

        /// <summary>
        /// 关闭列表，再把选定项（去掉替换符、算好光标偏移）交给编辑中的节点
        /// </summary>
        private void SelectItem(Associate item)
        {
            // Closing is requested first; the item is then cleaned and published.
            AssociateFormClose?.Invoke();
            item.ClearReplaceChar();
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<AssociateSelectedEvent>().Publish(item);
        }

        private void CloseText_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // With no handler subscribed, the answer defaults to OK, so the list closes without
            // asking.
            MessageBoxResult result = CustomMessageBox?.Invoke("确定关闭公式联想列表吗？", null) ?? MessageBoxResult.OK;
            if (result == MessageBoxResult.OK || result == MessageBoxResult.Yes)
            {
                AssociateFormClose?.Invoke();
            }
        }
    }
}
