/*
 * Hosts the right-hand settings panel: it switches which sub-panels (global, node, line, cell) are
 * shown and pops up a color picker for those sub-panels. SetCurrentTabPage decodes a bit-flag page
 * type and drives ShowGlobalSetting, ShowNodeSetting and ShowCellSetting in that order, so
 * ShowCellSetting has the last word on button and label states. The sub-panels raise PopColorPick,
 * and popColorPickWindow opens a picker near the mouse. The picked brush is written back to the
 * matching sub-panel and raised through one of the color events.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Common;
using HandyControl.Controls;
using HandyControl.Tools;

namespace MindNetForWPF.View.RightView
{
    /// <summary>
    /// SettingTabPage.xaml 的交互逻辑
    /// </summary>
    public partial class SettingTabPage : Grid
    {
        /// <summary>
        /// Signature shared by all five color events; the brush is the one the picker returned.
        /// </summary>
        public delegate void ColorAttributeChange(SolidColorBrush Color);

        /// <summary>
        /// 字体颜色改变动作
        /// </summary>
        public event ColorAttributeChange TextColorChanged;
        /// <summary>
        /// 背景颜色改变动作
        /// </summary>
        public event ColorAttributeChange BackColorChanged;
        /// <summary>
        /// 节点框颜色改变动作
        /// </summary>
        public event ColorAttributeChange BorderColorChanged;
        /// <summary>
        /// 全局背景颜色改变动作
        /// </summary>
        public event ColorAttributeChange MapBackColorChanged;
        /// <summary>
        /// 连接线颜色改变动作
        /// </summary>
        public event ColorAttributeChange LineColorChanged;

        /// <summary>
        /// Brush handed to the latest popColorPickWindow call, kept so Picker_Loaded can preselect
        /// it once the picker exists.
        /// </summary>
        SolidColorBrush currentNodeColor;
        /// <summary>
        /// Remembered so the left and right button handlers can pass the same flow-chart flag back
        /// into SetCurrentTabPage.
        /// </summary>
        bool _isFlowChart = false;

        /// <summary>
        /// 构造函数
        /// </summary>
        public SettingTabPage()
        {
            InitializeComponent();
            // All three sources share one handler; the pickType argument tells it which property
            // and event to update.
            nodeSetting.PopColorPick += popColorPickWindow;
            nodeSetting.lineSetting.PopColorPick += popColorPickWindow;
            globalSetting.PopColorPick += popColorPickWindow;
            // Page type 2 sets only the global bit, so the panel starts with the global settings
            // shown and the right button checked.
            SetCurrentTabPage(2, _isFlowChart);
        }

        /// <summary>
        /// 弹出颜色选择板
        /// </summary>
        /// <param name="element">绑定元素</param>
        /// <param name="pickType">颜色类型</param>
        private void popColorPickWindow(FrameworkElement element, ColorPickType pickType, SolidColorBrush defaultSelectedBrush)
        {
            var picker = SingleOpenHelper.CreateControl<ColorPicker>();
            // Stored in a field because the Loaded handler only receives the picker, not this
            // brush.
            currentNodeColor = defaultSelectedBrush;
            var window = new PopupWindow
            {
                PopupElement = picker,
                AllowsTransparency = true,
                WindowStyle = WindowStyle.None,
                MinWidth = 0,
                MinHeight = 0,
                Title = "颜色选板"
            };
            picker.SelectedColorChanged += delegate
            {
                // Brushes are compared by reference, so selecting the very brush that was passed
                // in changes nothing and leaves the window open.
                if ((defaultSelectedBrush != null) && (picker.SelectedBrush == defaultSelectedBrush))
                {
                    return;
                }
                SolidColorBrush ColorAttribute = picker.SelectedBrush;


                switch (pickType)
                {
                    // 字体颜色
                    case ColorPickType.Text:
                        // Text color only raises the event; no sub-panel property is updated here.
                        TextColorChanged?.Invoke(ColorAttribute);
                        break;
                    // 背景颜色
                    case ColorPickType.Back:
                        nodeSetting.BackColor = picker.SelectedBrush;
                        BackColorChanged?.Invoke(ColorAttribute);
                        break;
                    // 边框颜色
                    case ColorPickType.Border:
                        nodeSetting.BorderColor = picker.SelectedBrush;
                        BorderColorChanged?.Invoke(ColorAttribute);
                        break;
                    //连接线颜色
                    case ColorPickType.NodeLine:
                        // The node line color goes back to the line sub-panel and raises no event
                        // from this class.
                        nodeSetting.lineSetting.backPopColorPick(picker.SelectedBrush);
                        break;
                    // 全局连接线颜色
                    case ColorPickType.Line:
                        // The global line color is stored as an RGBA string produced by Utils,
                        // while the event still receives the brush.
                        globalSetting.LineColor = Utils.ColorBrushToRGBAString(picker.SelectedBrush);
                        LineColorChanged?.Invoke(ColorAttribute);
                        break;
                    // 背景
                    case ColorPickType.MapBack:
                        globalSetting.MapBackColor = picker.SelectedBrush;
                        MapBackColorChanged?.Invoke(ColorAttribute);
                        break;
                    default:
                        break;
                }

                // Runs only after a real change, so each accepted pick closes the popup.
                window.Close();

            };
            picker.Canceled += delegate { window.Close(); };
            picker.Loaded += Picker_Loaded;
            var hostWindow = System.Windows.Window.GetWindow(this);
            Point point = Mouse.GetPosition(hostWindow);
            double newpointX = point.X;
            double newpointY = point.Y;
            // Converts the mouse point from host-relative to screen coordinates so it can be
            // checked against the primary screen size.
            double dropX = point.X + hostWindow.Left;
            double dropY = point.Y + hostWindow.Top;
            double pickerWidth = 250;
            double pickerHeight = 600;
            // Keeps the assumed 250x600 picker inside the primary screen. Example: host Left 100,
            // mouse X 1700, screen width 1920 gives dropX 1800; 1800+250 exceeds 1920, so dropX
            // becomes 1920-270=1650 and the host-relative X becomes 1550.
            if (dropX + pickerWidth > (SystemParameters.PrimaryScreenWidth))
            {
                dropX = (SystemParameters.PrimaryScreenWidth) - (pickerWidth + 20);
            }
            if (dropY + pickerHeight > (SystemParameters.PrimaryScreenHeight))
            {
                dropY = SystemParameters.PrimaryScreenHeight - pickerHeight;
            }
            // Converted back to host-relative coordinates because Show takes a point relative to
            // the host window.
            newpointX = dropX - hostWindow.Left;
            newpointY = dropY - hostWindow.Top;

            Point popPoint = new Point(newpointX, newpointY);
            window.Show(hostWindow, popPoint);
        }

        /// <summary>
        /// 颜色选择板
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Picker_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is ColorPicker picker)
            {
                // With a null brush the picker keeps its own default selection.
                if (currentNodeColor != null)
                {
                    picker.SelectedBrush = currentNodeColor;
                }
            }
        }

        /// <summary>
        /// 节点页面选中
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void NodeSettingBtn_Click(object sender, RoutedEventArgs e)
        {
            // The left label reads the cell text only after a cell page (8 or 16) was shown, so
            // the left button then means cell only (8) and otherwise node only (1).
            if (LeftSettingLabel.Text == "单元格")
            {
                //只显示单元格
                SetCurrentTabPage(8, _isFlowChart);
            }
            else
            {
                //只显示节点
                SetCurrentTabPage(1, _isFlowChart);
            }
        }

        /// <summary>
        /// 连接线页面选中
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void LineSettingBtn_Click(object sender, RoutedEventArgs e)
        {
            // In cell mode the right button shows the node style inside the table (16); otherwise
            // it shows global settings (2).
            if (LeftSettingLabel.Text == "单元格")
            {
                //显示表格中的节点样式
                SetCurrentTabPage(16, _isFlowChart);
            }
            else
            {
                //显示全局设置
                SetCurrentTabPage(2, _isFlowChart);
            }
        }

        /// <summary>
        /// 全局设置状态
        /// </summary>
        /// <param name="bVisible">true:显示全局设置, false:不显示全局设置</param>
        private void ShowGlobalSetting(bool bVisible)
        {
            globalSetting.Visibility = bVisible ? Visibility.Visible : Visibility.Collapsed;
            RightSettingBtn.IsChecked = bVisible;
            // The label text turns white while its button is checked and black otherwise.
            RightSettingLabel.Foreground = bVisible ? Brushes.White : Brushes.Black;
        }

        /// <summary>
        /// 节点设置状态
        /// </summary>
        /// <param name="bVisible">true:显示节点设置, false:不显示节点设置</param>
        private void ShowNodeSetting(bool bVisibleNode, bool bVisibleLine)
        {
            bool bVisible = true;
            // The node sub-panel stays visible if either its node or its line part is requested;
            // the sub-panel itself decides which parts to show.
            if (!bVisibleNode && !bVisibleLine)
            {
                bVisible = false;
            }
            nodeSetting.Visibility = bVisible ? Visibility.Visible : Visibility.Collapsed;
            LeftSettingBtn.IsChecked = bVisible;
            LeftSettingLabel.Foreground = bVisible ? Brushes.White : Brushes.Black;
            if (bVisible)
            {
                nodeSetting.showLineSetting(bVisibleNode, bVisibleLine);
            }
        }

        /// <summary>
        /// 单元格设置状态
        /// </summary>
        /// <param name="bVisibleNode"></param>
        /// <param name="bVisibleCell"></param>
        private void ShowCellSetting(bool bVisibleNode, bool bVisibleCell, bool bVisibleLine)
        {
            // The cell panel shows only for the pure cell page; with 16 (cell and node both true)
            // the node panel is shown instead.
            cellSetting.Visibility = (bVisibleCell && !bVisibleNode) ? Visibility.Visible : Visibility.Collapsed;
            nodeSetting.Visibility = (bVisibleNode || bVisibleLine) ? Visibility.Visible : Visibility.Collapsed;

            // The label texts mark cell mode, which the click handlers read back to decide the
            // next page type.
            LeftSettingLabel.Text = bVisibleCell ? "单元格" : "节点样式";
            String Text = "整体风格";
            RightSettingLabel.Text = bVisibleCell ? "节点样式" : Text;

            bool leftSelected = false;
            // Trace: 8 gives cell true, node false, so the left button is selected; 16 gives both
            // true, so the right one is; 1 falls to the node branch and selects the left button; 2
            // matches no branch and selects the right one.
            if ((bVisibleCell & bVisibleNode))
            {
                leftSelected = false;
            }
            else if ((bVisibleCell && !bVisibleNode) || bVisibleLine)
            {
                leftSelected = true;
            }
            else if (bVisibleNode)
            {
                leftSelected = true;
            }
            // These writes override the button states set earlier by ShowGlobalSetting and
            // ShowNodeSetting.
            LeftSettingBtn.IsChecked = leftSelected;
            RightSettingBtn.IsChecked = !leftSelected;
            LeftSettingLabel.Foreground = leftSelected ? Brushes.White : Brushes.Black;
            RightSettingLabel.Foreground = !leftSelected ? Brushes.White : Brushes.Black;
        }

        /// <summary>
        /// 设置显示规则
        /// </summary>
        /// <param name="pageType">设置页类型</param>
        public void SetCurrentTabPage(int pageType, bool isFlowChart)
        {
            bool bGlobalVisible = false;
            // Flags: 1 node, 2 global, 4 line, 8 cell only, 16 cell with node style; several can
            // be combined.
            if ((pageType & 2) == 2)
            {
                bGlobalVisible = true;
            }
            ShowGlobalSetting(bGlobalVisible);

            //将是否是流程图保持
            this._isFlowChart = isFlowChart;

            if (isFlowChart)
            {
                // ShowCellSetting, called at the end, rewrites RightSettingLabel.Text in every
                // case.
                RightSettingLabel.Text = "流程图";
            }
            else
            {
                RightSettingLabel.Text = "整体风格";
            }

            //需要显示节点，还是显示单元格
            //此处的显示其实就是切换到节点样式页面，还是到单元格页面
            bool bNodeVisible = false;
            if ((pageType & 1) == 1)
            {
                bNodeVisible = true;
            }
            bool bLineVisible = false;
            if ((pageType & 4) == 4)
            {
                bLineVisible = true;
            }
            // Runs before the cell flags are read, so for 8 or 16 the node panel is first
            // collapsed and then set again by ShowCellSetting.
            ShowNodeSetting(bNodeVisible, bLineVisible);
            bool bCellVisible = false;
            // Bit 8 is checked first, so when both 8 and 16 are set the pure cell page wins.
            if ((pageType & 8) == 8)
            {
                bCellVisible = true;
                bNodeVisible = false;
            }
            else if ((pageType & 16) == 16)
            {
                bCellVisible = true;
                bNodeVisible = true;
            }
            ShowCellSetting(bNodeVisible, bCellVisible, bLineVisible);
        }

        //鼠标滚轮事件
        private void StackPanel_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // 滚轮滚动最大最小值
            double dMaxWheelDelta = System.Math.Abs((double)e.Delta / 2);
            // Scrolls by half the wheel delta: a delta of 120 moves 60 units, up for positive and
            // down for negative.
            double dScrollViewerValue = 0;
            if (e.Delta > 0)
            {
                // Clamped to the range 0 through ScrollableHeight so the offset never leaves the
                // content.
                dScrollViewerValue = System.Math.Max(0, scrollViewer.VerticalOffset - dMaxWheelDelta);
            }
            else
            {
                dScrollViewerValue = System.Math.Min(scrollViewer.ScrollableHeight, scrollViewer.VerticalOffset + dMaxWheelDelta);
            }
            // At either end the clamped value equals the current offset, so no scroll call is
            // made.
            if (dScrollViewerValue == scrollViewer.VerticalOffset)
            {
                return;
            }
            scrollViewer.ScrollToVerticalOffset(dScrollViewerValue);
        }
    }


}
