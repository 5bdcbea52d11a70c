/*
 * Edits the formatting of a shared CustomAttribute that belongs to the CustomAttributeManager
 * singleton. While the page is visible it mirrors the manager's current attribute and follows its
 * DataSourceChanged event; when hidden it clears the reference and unsubscribes. Color buttons
 * open one ColorPicker popup placed near the mouse, and the picked color goes into the attribute
 * as an ARGB string chosen by ColorType. Row height and column width boxes push their bindings on
 * Enter or when the user clicks elsewhere. Most interactions end by publishing SetFocusEvent(true)
 * through the event aggregator, which hands keyboard focus back.
 */
#define USE_FILL_POP

using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using HandyControl.Controls;
using HandyControl.Tools;
using Infrastucture;
using MindNetCommon;
using MindNetForWPF.Data;
using MindNetForWPF.Enum;
using Microsoft.Practices.Prism.Events;
using FormulaCommons;
using WPFMindControls.Other.CustomizeControl;
using static Common.Utils;
using static System.Net.Mime.MediaTypeNames;
using WPFMindControls.Other;


namespace MindNetForWPF.View.RightView
{
    /// <summary>
    /// CellSettingPage.xaml 的交互逻辑
    /// </summary>
    public partial class CellSettingPage : Grid, INotifyPropertyChanged
    {
        public delegate void AttributeChanged(CustomAttribute customAttribute, AttributeChangeType changeType);

        public AttributeChanged OnAttributeChanged;

        public event PropertyChangedEventHandler PropertyChanged;

        #region 字段

        /// <summary>
        /// Hover background for option rows, parsed by ColorBrushFromRGBAString in
        /// StackPanel_MouseEnter.
        /// </summary>
        private static string MouseEnterColor = "#EEEEEEFF";

        // 选中按钮颜色

        private static string BtnCheckColor = "#C5C5C5FF";

        // 默认前景色、背景色
        private static string DefaultForeground = "#FFFF0000";

        /// <summary>
        /// These defaults seed SelectedForeground and SelectedBackground until the picker supplies
        /// a color.
        /// </summary>
        private static string DefaultBackground = "#FFFFFF00";


        private static string BlackColor = "#FF000000"; // 黑色

        private FontInfo _selectedFont = null;

        private SolidColorBrush _textColor = null;
        private SolidColorBrush _backColor = null;

        // 文字对齐方式
        private TextAlignment _alignment = TextAlignment.Left;


        #endregion
        #region 属性
        /// <summary>
        /// Backing field for the attribute that the page's bindings read and write.
        /// </summary>
        private CustomAttribute m_customAttribute;
        public CustomAttribute CustomAttribute
        {
            get { return m_customAttribute; }
            set
            {
                // Assigning the same reference does nothing, so no change notification is raised.
                if(m_customAttribute == value)
                {
                    return;
                }
                // When both the old and new objects are non-null, the new values are copied into
                // the existing instance through UpdateData and no PropertyChanged is raised.
                // Bindings already attached to that instance keep working this way.
                if(m_customAttribute!=null && value != null)
                {
                    m_customAttribute.UpdateData(value);
                }
                else
                {
                    // The reference is only replaced when moving to or from null. For example, the
                    // first ConnectDataSource replaces null and notifies, while a later
                    // DataSourceChanged with another instance goes through UpdateData.
                    m_customAttribute = value;
                    OnPropertyChanged("CustomAttribute");
                }
                
            }
        }

        /// <summary>
        /// Changed only by the Foreground case of the picker handler.
        /// </summary>
        public string SelectedForeground { get; private set; } = DefaultForeground;

        public string SelectedBackground { get; private set; } = DefaultBackground;


        private bool AutoClose { get; set; } = true;
        #endregion

        /// <summary>
        /// Fallback list that FontSizes returns while no custom sizes have been assigned.
        /// </summary>
        private int[] _defaultFontSizes = new int[] { 8, 9, 10, 11, 12, 14, 16, 18, 20, 22, 24, 26, 28, 36, 48, 72, 96 };
        private int[] _fontSizes = null;

        /// <summary>
        /// Set to true on the popup's Closed event and to false on Activated.
        /// </summary>
        bool colorPickerIsClosed = true;
        /// <summary>
        /// Holds at most one picker popup. popColorPickWindow closes and replaces it, and a pick or
        /// cancel sets it to null.
        /// </summary>
        HandyControl.Controls.PopupWindow colorPickerWindow;

        public CellSettingPage()
        {
            InitializeComponent();

            // Set after InitializeComponent because the setter writes to bgColorPickerBtn.
            TextColor = new SolidColorBrush(Colors.Black);

            Loaded += FontStylePage_Loaded;

            // Visibility drives ConnectDataSource and DisconnectDataSource, so the page stays
            // subscribed to the singleton only while it is shown.
            this.IsVisibleChanged += CellSettingPage_IsVisibleChanged;

            // Both buttons share one handler, which tells them apart by reference.
            bgColorPickerBtn.Clicked += Button_Clicked;
            foreColorPickerBtn.Clicked += Button_Clicked;

            bgColorPickerBtn.Background = new SolidColorBrush(Colors.Transparent);
            foreColorPickerBtn.Background = new SolidColorBrush(Colors.Transparent);
        }

        private void CellSettingPage_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible==true)
            {
                ConnectDataSource();
            }
            else
            {
                DisconnectDataSource();
            }
        }

        private void CellSettingPage_DataSourceChanged(CustomAttribute customAttribute, AttributeChangeType changeType)
        {
            // Ignores the arguments and rereads the manager's current attribute. Going through the
            // setter means a non-null current value is updated in place.
            this.CustomAttribute = FormulaCommons.CustomAttributeManager.ShareInstance().CustomAttribute;
        }

        public void ConnectDataSource()
        {
            // Takes the current attribute first so the page is filled before any change
            // notification can arrive.
            CustomAttribute = FormulaCommons.CustomAttributeManager.ShareInstance().CustomAttribute;

            FormulaCommons.CustomAttributeManager.ShareInstance().DataSourceChanged += CellSettingPage_DataSourceChanged;
        }

        public void DisconnectDataSource()
        {
            // Setting null drops the old object and notifies. The next ConnectDataSource then
            // assigns the manager's object directly instead of copying into the old one.
            this.CustomAttribute = null;
            FormulaCommons.CustomAttributeManager.ShareInstance().DataSourceChanged -= CellSettingPage_DataSourceChanged;
        }

        public void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void FontStylePage_Loaded(object sender, RoutedEventArgs e)
        {
            // FontSizes is read once here. Assigning FontSizes after load does not reach the box
            // unless ItemsSource is set again.
            fontSizeBox.ItemsSource = FontSizes;
        }

        public SolidColorBrush TextColor
        {
            get { return _textColor; }
            set
            {
                // A null value falls back to black, so the getter never returns null once the
                // constructor has run.
                if (value != null)
                {
                    _textColor = value;
                }
                else
                {
                    _textColor = new SolidColorBrush(Colors.Black);
                }
                // The chosen brush is shown as the background of bgColorPickerBtn.
                bgColorPickerBtn.Background = _textColor;

                
            }
        }
        public int[] FontSizes
        {
            // Custom sizes take priority, and a null custom array falls back to the default list.
            get { return _fontSizes ?? _defaultFontSizes; }
            set { _fontSizes = value; }
        }

        // 颜色选取按钮
        private void Button_Clicked(PathButton pathButton)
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

        // 单元格背景颜色按钮
        private void backColorBtn_Click(object sender, RoutedEventArgs e)
        {
            popColorPickWindow(ColorType.CellBackground);
        }

        // 单元格边框颜色按钮
        private void borderColorBtn_click(object sender, RoutedEventArgs e)
        {
            popColorPickWindow(ColorType.CellBorderColor);
        }


        /// <summary>
        /// 颜色选择  这是个通用的颜色选择窗口 需要分是选择什么地方的颜色
        /// </summary>
        /// <param name="colorType"></param>
        private void popColorPickWindow(ColorType colorType)
        {
            AutoClose = false;
            // Any popup already open is closed first, so only one picker exists at a time.
            if (colorPickerWindow != null)
            {
                colorPickerWindow.Close();
                colorPickerWindow = null;
            }
            ColorPicker picker = SingleOpenHelper.CreateControl<ColorPicker>();
            colorPickerWindow = new PopupWindow
            {
                PopupElement = picker,
                AllowsTransparency = true,
                WindowStyle = WindowStyle.None,
                MinWidth = 0,
                MinHeight = 0,
                Title = "颜色选板",
            };
            // Closing the popup by any route publishes SetFocusEvent so focus returns to the main
            // view.
            colorPickerWindow.Closed += (c, d) =>
            {
                colorPickerIsClosed = true;
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SetFocusEvent>().Publish(true);
            };
            colorPickerWindow.Activated += (c, d) =>
            {
                colorPickerIsClosed = false;
            };

            picker.SelectedColorChanged += (c, d) =>
            {
                var selectedBrush = picker.SelectedBrush;
                // The picked brush is turned into an ARGB string, the format the attribute's color
                // properties store.
                String colorString = ColorBrushToARGBString(selectedBrush);
                switch (colorType)
                {
                    // Foreground and Background update the preview swatch, this page's property,
                    // and both the attribute's Selected* value and its color value.
                    case ColorType.Foreground:
                        {
                            foreColorPreview.Background = selectedBrush;
                            SelectedForeground = colorString;
                            CustomAttribute.SelectedForeground = colorString;
                            CustomAttribute.ForegroundColor = colorString;
                            break;
                        }
                    case ColorType.Background:
                        {
                            bgColorPreview.Background = selectedBrush;
                            SelectedBackground = colorString;
                            CustomAttribute.SelectedBackground = colorString;
                            CustomAttribute.BackgroundColor = colorString;
                            break;
                        }
                    // Cell fill and border colors only set ContentColor or BorderColor on the
                    // attribute, with no preview or page state.
                    case ColorType.CellBackground:
                        CustomAttribute.ContentColor = colorString;
                        break;
                    case ColorType.CellBorderColor:
                        CustomAttribute.BorderColor = colorString;
                        break;
                }
                // A pick closes the popup straight away, so each opening yields at most one color
                // change.
                colorPickerWindow.Close();
                colorPickerWindow = null;
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SetFocusEvent>().Publish(true);
            };
            // Cancel closes the popup without touching the attribute.
            picker.Canceled += (c, d) =>
            {
                colorPickerWindow.Close();
                colorPickerWindow = null;
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SetFocusEvent>().Publish(true);
            };
            System.Windows.Window window = System.Windows.Window.GetWindow(this);

            // The mouse position is relative to the owner window, so adding Left and Top gives
            // screen coordinates for the bounds check.
            Point mousePos = Mouse.GetPosition(window);

            double w = mousePos.X;
            double h = mousePos.Y;

            double actx = (mousePos.X + window.Left);
            double acty = (mousePos.Y + window.Top);
            // Keeps the popup inside the primary screen, with about 250 px of width and 600 px of
            // height reserved. For example, with a 1920 px screen, window.Left 100 and mouse X
            // 1700, actx is 1800; since 2050 > 1920 it becomes 1650, giving w = 1550.
            if (actx + 250 > SystemParameters.PrimaryScreenWidth)//屏幕边界判断
            {
                actx = SystemParameters.PrimaryScreenWidth - 270;
            }
            // For example, with a 1080 px screen, window.Top 0 and mouse Y 700, 1300 > 1080, so
            // acty becomes 480.
            if (acty + 600 > SystemParameters.PrimaryScreenHeight)//屏幕边界判断
            {
                acty = SystemParameters.PrimaryScreenHeight - 600;
            }
            // The clamped screen point is turned back into window-relative coordinates for Show.
            w = actx - window.Left;
            h = acty - window.Top;
            Point pos = new Point(w, h);
            colorPickerWindow.Show(window, pos);

        }


        #region 单元格设置
        private void RowHeightBox_KeyDown(object sender, KeyEventArgs e)
        {
            // A TextBox Text binding updates its source on lost focus by default, so Enter commits
            // it explicitly. Marking the event Handled keeps the Return key from going further.
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                System.Windows.Data.BindingExpression bindExpression = rowHeightBox.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty);
                bindExpression.UpdateSource();

                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SetFocusEvent>().Publish(true);
            }
        }

        private void ColumnWidthBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                System.Windows.Data.BindingExpression bindExpression = columnWidthBox.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty);
                bindExpression.UpdateSource();

                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SetFocusEvent>().Publish(true);
            }
        }

        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            // A click outside the focused size box commits that box's binding first, because
            // losing focus this way might otherwise leave the typed value unsaved.
            if (rowHeightBox.IsFocused || columnWidthBox.IsFocused)
            {
                if (rowHeightBox.IsFocused)
                {
                    if (!rowHeightBox.IsMouseOver)
                    {
                        System.Windows.Data.BindingExpression bindExpression = rowHeightBox.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty);
                        bindExpression.UpdateSource();

                        // If the click also misses the other size box, the mouse down is swallowed
                        // and focus is sent back to the main view. A click on the other box passes
                        // through so that box can take focus.
                        if (!columnWidthBox.IsMouseOver)
                        {
                            e.Handled = true;
                            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SetFocusEvent>().Publish(true);
                        }
                    }
                }
                else if (!columnWidthBox.IsMouseOver)
                {
                    System.Windows.Data.BindingExpression bindExpression = columnWidthBox.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty);
                    bindExpression.UpdateSource();

                    if (!rowHeightBox.IsMouseOver)
                    {
                        e.Handled = true;
                        EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SetFocusEvent>().Publish(true);
                    }
                }

            }
            // The base handler runs in every case, even when the event was marked handled.
            base.OnPreviewMouseDown(e);
        }


        #endregion


        #region 行列控制按钮

        // 列宽自适应
        private void ColumnWidthBtn_Click(object sender, RoutedEventArgs e)
        {
            // Fitting is delegated to the attribute; the page holds no sizing logic.
            CustomAttribute.OnFitColumnWidth();
        }

        // 行高自适应
        private void RowHeightBtn_Click(object sender, RoutedEventArgs e)
        {
            CustomAttribute.OnFitRowHeight();
        }


        #endregion


        #region 字体的更改 和 颜色
        private void FontSizeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes here only hand focus back.
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SetFocusEvent>().Publish(true);
        }

        private void FontNameBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SetFocusEvent>().Publish(true);
        }

        // 防止comboBox 点击后不能获取焦点
        private void ComboBox_DropDownClosed(object sender, EventArgs e)
        {
            // Without this, focus would stay on the ComboBox after its drop-down closes.
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SetFocusEvent>().Publish(true);
        }
        #endregion

        #region StackPanel 鼠标事件
        private void StackPanel_MouseEnter(object sender, MouseEventArgs e)
        {
            // Highlights the row under the mouse; MouseLeave resets it to transparent.
            Brush brush = ColorBrushFromRGBAString(MouseEnterColor);

            var panel = sender as StackPanel;
            panel.Background = brush;

        }
        private void StackPanel_MouseLeave(object sender, MouseEventArgs e)
        {
            Brush brush = new SolidColorBrush(Colors.Transparent);
            var panel = sender as StackPanel;
            panel.Background = brush;

        }
        #endregion

        private void fontBackColor_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Reads SelectedBackground through the CustomAttribute type rather than this page's
            // instance. Nothing is sent while that value is null or empty.
            var brush = FormulaCommons.CustomAttribute.SelectedBackground;
            if (!string.IsNullOrEmpty(brush))
            {
                CustomAttributeManager.ShareInstance().SendBackgroundColor();
            }

        }

        private void fontForeColor_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Same check for SelectedForeground before the foreground color is sent.
            var brush = FormulaCommons.CustomAttribute.SelectedForeground;
            if (!string.IsNullOrEmpty(brush))
            {
                CustomAttributeManager.ShareInstance().SendForegroundColor();
            }
        }
    }
}
