/*
 * Edits the shared custom attribute of the selected node from a WPF side panel: text and
 * background colors, alignment, border shape, candidate font sizes, and which setting sections are
 * shown. When the panel becomes visible it takes the current attribute from the
 * CustomAttributeManager singleton and subscribes to its DataSourceChanged event; when hidden it
 * clears the attribute and unsubscribes, so the page tracks the data source only while shown.
 * Colors travel two routes: the two path buttons open a HandyControl color picker popup that
 * writes the chosen color straight into the attribute, while the back and border color buttons
 * raise PopColorPick for an outside handler. Border shape buttons store the shape and raise
 * BorderTypeChanged, and closing the picker or a combo drop-down publishes SetFocusEvent.
 */
using Business.Enum;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Common;
using Infrastucture;
using HandyControl.Controls;
using HandyControl.Tools;
using HandyControl.Data;
using FormulaCommons;
using MindNetForWPF.Data;

namespace MindNetForWPF.View.RightView
{
    public partial class NodeSettingPage : System.Windows.Controls.Grid, INotifyPropertyChanged
    {
        //当样式进行更改时触发的委托事件
        public delegate void AttributeChanged(CustomAttribute customAttribute, AttributeChangeType changeType);
        //当边框类型改变时触发的委托事件
        public delegate void AppearanceAttributeChange(NodeSettingPage stylePage);
        //请求弹出取色器的委托事件
        public delegate void PopColorPickHandler(FrameworkElement element, ColorPickType pickType, SolidColorBrush defaultSelectedBrush);
        public AttributeChanged OnAttributeChanged;
        private FontInfo _selectedFont;
        /// <summary>
        /// Hover highlight for the font style rows, given as an RGBA string and parsed by
        /// StackPanel_MouseEnter each time a row is entered.
        /// </summary>
        private static string MouseEnterColor = "#EEEEEEFF";
        //文本颜色
        private SolidColorBrush _textColor;
        //文本的背景颜色
        private SolidColorBrush _backColor;
        //文本的边框颜色
        private SolidColorBrush _borderColor;
        //文本布局方式
        private TextAlignment _alignment;
        //文本边框的形状
        private MMBorderType _borderType;
        //自定义属性
        private CustomAttribute m_customAttribute;
        //当前候选的字号
        private int[] _fontSizes;
        //默认候选的字号
        private int[] _defaultFontSizes = new int[] { 8, 9, 10, 11, 12, 14, 16, 18, 20, 22, 24, 26, 28, 36, 48, 72, 96 };
        //取色器面板是否已消失
        private bool colorPickerIsClosed = true;
        //取色器弹框
        private PopupWindow colorPickerWindow;
        /// <summary>
        /// 边框类型更改时触发的事件
        /// </summary>
        public event AppearanceAttributeChange BorderTypeChanged;
        /// <summary>
        /// Raised by backColorBtn_Click and borderColorBtn_Click with the clicked button, the color
        /// slot and the current brush as the default selection; the page does not open a picker for
        /// these slots itself.
        /// </summary>
        public event PopColorPickHandler PopColorPick;
        /// <summary>
        /// 自定义属性
        /// </summary>
        public CustomAttribute CustomAttribute
        {
            get { return m_customAttribute; }
            set
            {
                // Same reference: nothing to copy and nothing to announce.
                if (m_customAttribute == value)
                    return;
                // When both the old and the new attribute exist, the page keeps its own instance
                // and refreshes it from value through UpdateData, so no CustomAttribute change
                // notification is raised on this path.
                if (m_customAttribute != null && value != null)
                {
                    m_customAttribute.UpdateData(value);
                }
                else
                {
                    // The reference is replaced and announced only when switching to or from null,
                    // e.g. DisconnectDataSource sets null and the next ConnectDataSource assigns
                    // the manager's object.
                    m_customAttribute = value;
                    OnPropertyChanged("CustomAttribute");
                }
            }
        }
        /// <summary>
        /// 边框颜色
        /// </summary>
        public SolidColorBrush BorderColor
        {
            get => _borderColor;
            set
            {
                // A null brush falls back to gray, so the swatch below always receives a brush.
                if (value != null)
                {
                    _borderColor = value;
                }
                else
                {
                    _borderColor = new SolidColorBrush(Colors.Gray);
                }
                // The swatch shows the stored brush, including the gray fallback.
                borderColorBorder.Background = _borderColor;
            }
        }
        /// <summary>
        /// 背景颜色
        /// </summary>
        public SolidColorBrush BackColor
        {
            get
            {
                return _backColor;
            }
            set
            {
                if (value != null)
                {
                    _backColor = value;

                }
                else
                {
                    // A null brush falls back to white for the background swatch.
                    _backColor = new SolidColorBrush(Colors.White);
                }
                backColorBorder.Background = _backColor;
            }
        }
        /// <summary>
        /// 边框类型
        /// </summary>
        public MMBorderType BorderType
        {
            get => _borderType;
            set
            {
                _borderType = value;
                // Assigning through this property also updates the checked state of the shape
                // buttons; the click handlers below write the field directly and skip this sync.
                SyncBorderType();
            }
        }
        /// <summary>
        /// 候选的字号
        /// </summary>
        public int[] FontSizes
        {
            // Falls back to the default list when no list was set or null was assigned; the list
            // is only handed to fontSizeBox in the Loaded handler.
            get => _fontSizes ?? _defaultFontSizes;
            set
            {
                _fontSizes = value;
            }
        }
        /// <summary>
        /// 是否启用
        /// </summary>
        public bool Enable { get; set; }
        /// <summary>
        /// 属性更改的触发事件
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// 属性更改
        /// </summary>
        /// <param name="name"></param>
        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        #region Constructors
        /// <summary>
        /// 构造函数
        /// </summary>
        public NodeSettingPage()
        {
            InitializeComponent();
            // Data source connection is driven by visibility, not by Loaded, so it can be made and
            // dropped many times during the page's life.
            Loaded += FontStylePage_Loaded;
            IsVisibleChanged += NodeSettingPage_IsVisibleChanged;
            // Both color path buttons share one handler, which tells them apart by reference.
            bgColorPickerBtn.Clicked += Button_Clicked;
            foreColorPickerBtn.Clicked += Button_Clicked;
        }
        /// <summary>
        /// 设置界面显示状态改变
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void NodeSettingPage_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Each show subscribes once and each hide unsubscribes once, so the handler count
            // stays balanced as long as visibility alternates.
            if (IsVisible)
                ConnectDataSource();
            else
                DisconnectDataSource();
        }
        /// <summary>
        /// 链接数据源
        /// </summary>
        public void ConnectDataSource()
        {
            // The current attribute is read before subscribing, so the page has data even if no
            // change event ever fires.
            CustomAttribute = CustomAttributeManager.ShareInstance().CustomAttribute;
            CustomAttributeManager.ShareInstance().DataSourceChanged += SettingPage_DataSourceChanged;
        }
        /// <summary>
        /// 链接断开
        /// </summary>
        public void DisconnectDataSource()
        {
            CustomAttribute = null;
            // Setting null goes through the property setter, which replaces the reference and
            // raises the change notification.
            CustomAttributeManager.ShareInstance().DataSourceChanged -= SettingPage_DataSourceChanged;
        }
        /// <summary>
        /// 同步边框类型按钮的选中状态
        /// </summary>
        private void SyncBorderType()
        {
            // Each button is checked exactly when the stored shape matches it, so for any one of
            // these six shapes exactly one button is checked and for any other value all six are
            // cleared.
            roundRectangleBtn.IsChecked = _borderType == MMBorderType.Default;
            ellipseBtn.IsChecked = _borderType == MMBorderType.Ellipes;
            circleBtn.IsChecked = _borderType == MMBorderType.Circle;
            circleRectBtn.IsChecked = _borderType == MMBorderType.Rounded;
            diamondBtn.IsChecked = _borderType == MMBorderType.Diamend;
            docBtn.IsChecked = _borderType == MMBorderType.Document;
        }
        /// <summary>
        /// 数据源改变
        /// </summary>
        /// <param name="customAttribute"></param>
        /// <param name="changeType"></param>
        private void SettingPage_DataSourceChanged(CustomAttribute customAttribute, AttributeChangeType changeType)
        {
            // The event arguments are ignored; the page re-reads the manager's attribute, which
            // through the setter usually becomes an in-place UpdateData.
            CustomAttribute = CustomAttributeManager.ShareInstance().CustomAttribute;
        }
        /// <summary>
        /// 控件加载完成
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FontStylePage_Loaded(object sender, RoutedEventArgs e)
        {
            // The candidate font sizes are bound once when the page loads, using the default list
            // unless another one was set earlier.
            fontSizeBox.ItemsSource = FontSizes;
        }
        #endregion
        #region Events

        /// <summary>
        /// 字体样式的鼠标进入事件
        /// </summary>
        /// <param name="sender">事件触发者</param>
        /// <param name="e">鼠标事件</param>
        private void StackPanel_MouseEnter(object sender, MouseEventArgs e)
        {
            Brush brush = Utils.ColorBrushFromRGBAString(MouseEnterColor);
            // The handler is meant for StackPanel rows; any other sender leaves stackPanel null.
            StackPanel stackPanel = sender as StackPanel;
            stackPanel.Background = brush;
        }

        /// <summary>
        /// 字体样式的鼠标移出事件
        /// </summary>
        /// <param name="sender">事件触发者</param>
        /// <param name="e">鼠标事件</param>
        private void StackPanel_MouseLeave(object sender, MouseEventArgs e)
        {
            Brush brush = new SolidColorBrush(Colors.Transparent);
            StackPanel stackPanel = sender as StackPanel;
            stackPanel.Background = brush;
        }
        /// <summary>
        /// 字体的背景色鼠标左按钮点击事件
        /// </summary>
        /// <param name="sender">事件触发者</param>
        /// <param name="e"></param>
        private void fontBackColor_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Relies on CustomAttribute being set, which holds while the page is visible; the
            // manager is asked to send the background only when one has been selected.
            string color = CustomAttribute.SelectedBackground;
            if (!string.IsNullOrEmpty(color))
            {
                CustomAttributeManager.ShareInstance().SendBackgroundColor();
            }
        }
        /// <summary>
        /// 字体前景色鼠标左按钮点击事件
        /// </summary>
        /// <param name="sender">事件触发者</param>
        /// <param name="e"></param>
        private void fontForeColor_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Same rule as the background handler: nothing is sent when no foreground has been
            // selected.
            string color = CustomAttribute.SelectedForeground;
            if (!string.IsNullOrEmpty(color))
            {
                CustomAttributeManager.ShareInstance().SendForegroundColor();
            }
        }
        /// <summary>
        /// Only the foreground and background color types are passed from here.
        /// </summary>
        private void Button_Clicked(WPFMindControls.Other.CustomizeControl.PathButton pathButton)
        {
            if (pathButton == bgColorPickerBtn)
            {
                popColorPickWindow(ColorType.Background);
            }
            else if (pathButton == foreColorPickerBtn)
            {
                popColorPickWindow(ColorType.Foreground);
            }
        }

        private void popColorPickWindow(ColorType colorType)
        {
            // Any picker already open is closed first, so at most one picker window exists; its
            // Closed handler then marks the picker closed and publishes SetFocusEvent.
            if (colorPickerWindow != null)
            {
                colorPickerWindow.Close();
                colorPickerWindow = null;
            }
            var colorPicker = SingleOpenHelper.CreateControl<HandyControl.Controls.ColorPicker>();
            colorPickerWindow = new PopupWindow()
            {
                PopupElement = colorPicker,
                AllowsTransparency = true,
                WindowStyle = WindowStyle.None,
                MinWidth = 0,
                MinHeight = 0,
                Title = "颜色选板"
            };
            // Whatever way the popup closes, focus is handed back through the shared event
            // aggregator.
            colorPickerWindow.Closed += (object sender, EventArgs e) =>
            {
                colorPickerIsClosed = true;
                Infrastucture.EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SetFocusEvent>().Publish(true);
            };
            colorPickerWindow.Activated += (object sender, EventArgs e) =>
            {
                colorPickerIsClosed = false;
            };
            // colorType is captured by this closure, so each popup writes to the slot it was
            // opened for.
            colorPicker.SelectedColorChanged += (object sender, FunctionEventArgs<System.Windows.Media.Color> e) =>
            {
                SolidColorBrush colorBrush = colorPicker.SelectedBrush;
                // The chosen color is stored in the attribute as an ARGB string, while the preview
                // swatch gets the brush itself.
                String colorStr = Utils.ColorBrushToARGBString(colorBrush);
                switch (colorType)
                {
                    // A foreground choice updates both the selected and the applied foreground
                    // value, and the background case does the same for background.
                    case ColorType.Foreground:
                        foreColorPreview.Background = colorBrush;
                        CustomAttribute.SelectedForeground = colorStr;
                        CustomAttribute.ForegroundColor = colorStr;
                        break;
                    case ColorType.Background:
                        bgColorPreview.Background = colorBrush;
                        CustomAttribute.SelectedBackground = colorStr;
                        CustomAttribute.BackgroundColor = colorStr;
                        break;
                    case ColorType.CellBackground:
                        CustomAttribute.ContentColor = colorStr;
                        break;
                    case ColorType.CellBorderColor:
                        CustomAttribute.BorderColor = colorStr;
                        break;
                    default:
                        break;
                }

                // The popup closes after the first color change, so one selection is made per
                // opening.
                colorPickerWindow.Close();
                colorPickerWindow = null;
                Infrastucture.EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SetFocusEvent>().Publish(true);
            };
            // Cancel closes the popup without touching the attribute.
            colorPicker.Canceled += (object sender, EventArgs e) =>
            {
                colorPickerWindow.Close();
                colorPickerWindow = null;
                Infrastucture.EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SetFocusEvent>().Publish(true);
            };
            System.Windows.Window window = System.Windows.Window.GetWindow(this);
            Point position = Mouse.GetPosition(window);
            double posX = position.X;
            double posY = position.Y;
            // The mouse position relative to the window plus the window's Left and Top gives an
            // approximate screen position for the popup's top-left corner.
            double screenPosX = position.X + window.Left;
            double screenPosY = position.Y + window.Top;
            // The popup is assumed to be 250 wide and 600 high when checking whether it fits on
            // the primary screen.
            double popWidth = 250;
            double popHeight = 600;
            // Example: on a 1920 wide screen with the cursor at x 1800, 1800 + 250 exceeds 1920,
            // so x becomes 1920 - 250 - 20 = 1650.
            if (screenPosX + popWidth > SystemParameters.PrimaryScreenWidth)
            {
                screenPosX = SystemParameters.PrimaryScreenWidth - popWidth - 20;
            }
            // Example: on a 1080 high screen with the cursor at y 700, 700 + 600 exceeds 1080, so
            // y becomes 1080 - 600 = 480, with no extra margin on this axis.
            if (screenPosY + popHeight > SystemParameters.PrimaryScreenHeight)
            {
                screenPosY = SystemParameters.PrimaryScreenHeight - popHeight;
            }
            // The clamped screen position is turned back into window-relative coordinates before
            // being passed to Show.
            posX = screenPosX - window.Left;
            posY = screenPosY - window.Top;
            Point popoutPosition = new Point(posX, posY);
            colorPickerWindow.Show(window, popoutPosition);
        }
        /// <summary>
        /// 背景色设置按钮点击事件
        /// </summary>
        /// <param name="sender">事件触发者</param>
        /// <param name="e"></param>
        private void backColorBtn_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as FrameworkElement;
            // The current background brush is passed as the picker's default selection.
            PopColorPick?.Invoke(btn, ColorPickType.Back, BackColor);
        }
        /// <summary>
        /// 边框颜色设置按钮事件
        /// </summary>
        /// <param name="sender">事件触发者</param>
        /// <param name="e"></param>
        private void borderColorBtn_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as FrameworkElement;
            PopColorPick?.Invoke(btn, ColorPickType.Border, BorderColor);
        }
        /// <summary>
        /// 对齐按钮点击事件, 按钮的 Tag 为它的对齐方式
        /// </summary>
        /// <param name="sender">事件触发者</param>
        /// <param name="e"></param>
        private void AligmentBtn_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag must hold a boxed TextAlignment, otherwise the cast throws; the
            // value is stored as its integer, e.g. Center becomes 2.
            CustomAttribute.Alignment = (int)(TextAlignment)((FrameworkElement)sender).Tag;
        }
        /// <summary>
        /// 设置边框为圆角矩形
        /// </summary>
        /// <param name="sender">事件触发者</param>
        /// <param name="e"></param>
        private void roundRectangleBtn_Click(object sender, RoutedEventArgs e)
        {
            // Writes the field rather than the property, so the shape buttons are not re-synced
            // here; subscribers get the page and can read BorderType from it.
            _borderType = MMBorderType.Default;
            BorderTypeChanged?.Invoke(this);
        }
        /// <summary>
        /// 设置边框为椭圆
        /// </summary>
        /// <param name="sender">事件触发者</param>
        /// <param name="e"></param>
        private void ellipseBtn_Click(object sender, RoutedEventArgs e)
        {
            // Same pattern as the rounded rectangle: store the shape, then notify with the page.
            _borderType = MMBorderType.Ellipes;
            BorderTypeChanged?.Invoke(this);
        }
        /// <summary>
        /// 设置边框为圆形
        /// </summary>
        /// <param name="sender">事件触发者</param>
        /// <param name="e"></param>
        private void circleBtn_Click(object sender, RoutedEventArgs e)
        {
            // Same pattern: store the circle shape, then notify.
            _borderType = MMBorderType.Circle;
            BorderTypeChanged?.Invoke(this);
        }

        /// <summary>
        /// 设置边框为左侧圆角矩形
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CircleRectBtn_Click(object sender, RoutedEventArgs e)
        {
            // Same pattern: store the Rounded shape, then notify.
            _borderType = MMBorderType.Rounded;
            BorderTypeChanged?.Invoke(this);
        }

        /// <summary>
        /// 设置边框为文件
        /// </summary>
        /// <param name="sender">事件触发者</param>
        /// <param name="e"></param>
        private void docBtn_Click(object sender, RoutedEventArgs e)
        {
            // Same pattern: store the Document shape, then notify.
            _borderType = MMBorderType.Document;
            BorderTypeChanged?.Invoke(this);
        }
        /// <summary>
        /// 设置边框为菱形
        /// </summary>
        /// <param name="sender">事件触发者</param>
        /// <param name="e"></param>
        private void DiamondBtn_Click(object sender, RoutedEventArgs e)
        {
            // Same pattern: store the Diamend shape, then notify.
            _borderType = MMBorderType.Diamend;
            BorderTypeChanged?.Invoke(this);
        }
        /// <summary>
        /// 按照条件选择性展示线条属性
        /// </summary>
        /// <param name="bVisibleNode"></param>
        /// <param name="bVisibleLine"></param>
        public void showLineSetting(bool bVisibleNode, bool bVisibleLine)
        {
            // The lineSetting child follows bVisibleLine and every other child follows
            // bVisibleNode; e.g. (false, true) leaves only the line section visible.
            foreach (UIElement element in this.panelSetting.Children)
            {
                if (element == this.lineSetting)
                {
                    element.Visibility = bVisibleLine ? Visibility.Visible : Visibility.Collapsed;
                }
                else
                {
                    element.Visibility = bVisibleNode ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }
        private void ComboBox_DropDownClosed(object sender, EventArgs e)
        {
            // Publishes SetFocusEvent when the drop-down closes, the same event sent when the
            // color picker closes.
            Infrastucture.EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SetFocusEvent>().Publish(true);
        }
        #endregion
    }
}
