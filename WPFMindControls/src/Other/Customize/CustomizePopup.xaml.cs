/*
 * Runs one shared floating text-style toolbar for a mind map. ShowInPosition creates it on first
 * use, binds it to the manager's CustomAttribute, installs the caller's change handler and opens
 * it just above the given point. Button and swatch clicks either send font-size and colour
 * commands through the CustomAttributeManager singleton or open a colour-picker window, and the
 * picked colour is written into CustomAttribute. UpdateAlphaOpacity fades the toolbar as the mouse
 * moves away, but only while AutoClose is set and no picker is showing. Opening a drop-down or a
 * picker clears AutoClose, and the next ShowInPosition sets it again.
 */
using System;
using System.Windows.Controls.Primitives;
using Infrastucture;
using FormulaCommons;
using WPFMindControls.Map;
using System.Windows;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Windows.Media;
using HandyControl.Controls;
using HandyControl.Tools;
using Common;
using WPFMindControls.Other.CustomizeControl;
using System.Windows.Input;
using WPFMindControls.Data;
using System.Windows.Interactivity;
using System.Windows.Controls;


namespace WPFMindControls.Other.Customize
{
    /// <summary>
    /// CustomizePopup.xaml 的交互逻辑
    /// </summary>
    public partial class CustomizePopup : Popup, INotifyPropertyChanged
    {

        /// <summary>
        /// Hover highlight, parsed by Utils.ColorBrushFromRGBAString. BtnCheckColor is the
        /// background that Element_MouseLeave restores on a style button whose style is switched
        /// on.
        /// </summary>
        private static string MouseEnterColor = "#EEEEEEFF";
        private static string BtnCheckColor = "#C5C5C5FF";
        private CustomAttribute m_customAttribute;

        /// <summary>
        /// While false, UpdateAlphaOpacity leaves opacity untouched, so the toolbar stays fully
        /// visible during drop-down or picker use.
        /// </summary>
        private bool AutoClose { get; set; } = true;
        /// <summary>
        /// Set to false when the picker window is activated and to true when it closes.
        /// UpdateAlphaOpacity will not fade while a picker exists and this is false.
        /// </summary>
        private bool colorPickerIsClosed = true;
        /// <summary>
        /// Assigned by ShowInPosition. popColorPickWindow needs it to find the host window, so a
        /// picker can only be placed after the toolbar has been shown.
        /// </summary>
        private MindMap Map;
        public event PropertyChangedEventHandler PropertyChanged;

        public CustomAttribute CustomAttribute
        {
            get
            {
                return m_customAttribute;
            }
            // When both the old and the new value are non-null, the existing object is refreshed
            // in place through UpdateData. Bindings then keep the same instance and no
            // PropertyChanged is raised. Only a change to or from null swaps the reference, resets
            // DataContext and notifies.
            set
            {
                if (m_customAttribute == value)
                {
                    return;
                }

                if (m_customAttribute != null && value != null)
                {
                    m_customAttribute.UpdateData(value);
                }
                else
                {
                    m_customAttribute = value;
                    this.DataContext = m_customAttribute;
                    OnPropertyChanged("CustomAttribute");
                }

            }

        }

        public CustomizePopup()
        {
            InitializeComponent();
            fontSizeBox.Loaded += this.FontSizeBox_Loaded;
            fontNameBox.DropDownOpened += Combox_DropDownOpened;
            fontSizeBox.DropDownOpened += Combox_DropDownOpened;

            var Behavior = new PopUpBehavior();
            Behavior.Attach(this);

            // StaysOpen stops WPF from closing the popup when the user clicks elsewhere, so the
            // toolbar closes through Close or its own close button.
            StaysOpen = true;
            Closed += CustomizePopup_Closed;


            bgColorPickerBtn.Clicked += Button_Clicked;
            foreColorPickerBtn.Clicked += Button_Clicked;
            fontBiggerBtn.Clicked += Button_Clicked;
            fontSmallerBtn.Clicked += Button_Clicked;

            // The colour swatch panels react on mouse press, not release, despite the handler
            // names. Each press re-sends the colour already stored in CustomAttribute.
            bgColorPanel.MouseLeftButtonDown += FontBgColorBtn_MouseLeftButtonUp;
            fgColorPanel.MouseLeftButtonDown += FontForeColorBtn_MouseLeftButtonUp;
            this.MouseEnter += this.CustomizePopup_MouseEnter;
            fontBiggerBtn.MouseLeave += this.Element_MouseLeave;
            fontBiggerBtn.MouseEnter += this.Element_MouseEnter;
            fontSmallerBtn.MouseLeave += this.Element_MouseLeave;
            fontSmallerBtn.MouseEnter += this.Element_MouseEnter;
            foreColorPickerBtn.MouseLeave += this.Element_MouseLeave;
            foreColorPickerBtn.MouseEnter += this.Element_MouseEnter;
            bgColorPickerBtn.MouseLeave += this.Element_MouseLeave;
            bgColorPickerBtn.MouseEnter += this.Element_MouseEnter;

            fgColorPanel.MouseLeave += StackPanel_MouseLeave;
            fgColorPanel.MouseEnter += StackPanel_MouseEnter;
            bgColorPanel.MouseLeave += StackPanel_MouseLeave;
            bgColorPanel.MouseEnter += StackPanel_MouseEnter;
        }

        private void CustomizePopup_MouseEnter(object sender, MouseEventArgs e)
        {
            Root.Opacity = 1;
        }


        /// <summary>
        /// Shared by both combo boxes: once a list is opened, fading stops, so the toolbar stays
        /// opaque while an item is picked.
        /// </summary>
        private void Combox_DropDownOpened(object sender, EventArgs e)
        {
            AutoClose = false;
        }

        /// <summary>
        /// One handler for four buttons. The sender is matched by reference, and a button not
        /// listed here does nothing.
        /// </summary>
        private void Button_Clicked(PathButton pathButton)
        {
            if (pathButton == bgColorPickerBtn)
            {
                popColorPickWindow(ColorType.Backgroud);
            }
            else if (pathButton == foreColorPickerBtn)
            {
                popColorPickWindow(ColorType.Foreground);
            }
            else if (pathButton == fontBiggerBtn)
            {
                CustomAttributeManager.ShareInstance().SendLargerFontSize();
            }
            else if (pathButton == fontSmallerBtn)
            {
                CustomAttributeManager.ShareInstance().SendSmallerFontSize();
            }
        }

        private void FontForeColorBtn_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Nothing is sent while no foreground has been picked, because SelectedForeground is
            // then null or empty.
            if (!string.IsNullOrEmpty(CustomAttribute.SelectedForeground))
            {
                CustomAttributeManager.ShareInstance().SendForegroundColor();
            }
        }

        private void FontBgColorBtn_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Same rule as the foreground swatch: the command is sent only after a background
            // colour has been stored.
            if (!string.IsNullOrEmpty(CustomAttribute.SelectedBackground))
            {
                CustomAttributeManager.ShareInstance().SendBackgroundColor();
            }
        }

        /// <summary>
        /// Hover highlight for the swatch panels. The brush is built anew on each enter.
        /// </summary>
        private void StackPanel_MouseEnter(object sender, MouseEventArgs e)
        {
            var brush = Utils.ColorBrushFromRGBAString(MouseEnterColor);

            (sender as StackPanel).Background = brush;
        }

        private void StackPanel_MouseLeave(object sender, MouseEventArgs e)
        {
            var brush = new SolidColorBrush(Colors.Transparent);
            (sender as StackPanel).Background = brush;
        }

        private void Element_MouseEnter(object sender, MouseEventArgs e)
        {
            var brush = Utils.ColorBrushFromRGBAString(MouseEnterColor);

            PathButton Btn = sender as PathButton;
            // A checked button keeps its checked background instead of the hover colour.
            if (!Btn.IsChecked)
            {
                Btn.Background = brush;
            }
        }

        /// <summary>
        /// First clears the background. Then, for the bold, italic, underline and strike-through
        /// buttons, it puts the checked colour back when the manager's shared attribute has that
        /// style on, so leaving the button shows the real state.
        /// </summary>
        private void Element_MouseLeave(object sender, MouseEventArgs e)
        {
            var AboutAttribute = CustomAttributeManager.ShareInstance().CustomAttribute;

            var NotSelectedBrush = new SolidColorBrush(Colors.Transparent);
            var IsSelectedBrush = Utils.ColorBrushFromRGBAString(BtnCheckColor);
            PathButton Btn = sender as PathButton;
            Btn.Background = NotSelectedBrush;
            if (Btn == fontBoldBtn)
            {
                if (AboutAttribute.IsBold)
                {
                    Btn.Background = IsSelectedBrush;
                }
            }
            else if (Btn == fontItalicBtn)
            {
                if (AboutAttribute.IsItalic)
                {
                    Btn.Background = IsSelectedBrush;
                }
            }
            else if (Btn == fontUnderlineBtn)
            {
                if (AboutAttribute.IsUnderline)
                {
                    Btn.Background = IsSelectedBrush;
                }
            }
            else if (Btn == strikeThroughBtn)
            {
                if (AboutAttribute.IsStrikeThrough)
                {
                    Btn.Background = IsSelectedBrush;
                }
            }

        }

        public void OnPropertyChanged(string propertyName)
        {

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Opens the foreground picker, the same as a foreColorPickerBtn click routed through
        /// Button_Clicked.
        /// </summary>
        private void ForeColorPickerBtn_Click(object sender, RoutedEventArgs e)
        {
            popColorPickWindow(ColorType.Foreground);

        }

        /// <summary>
        /// Opens the background picker, the same as a bgColorPickerBtn click routed through
        /// Button_Clicked.
        /// </summary>
        private void BgColorPickerBtn_Click(object sender, RoutedEventArgs e)
        {
            popColorPickWindow(ColorType.Backgroud);
        }

        /// <summary>
        /// The font-size list is filled from Macros.FontSizes each time the box loads, not in the
        /// constructor.
        /// </summary>
        private void FontSizeBox_Loaded(object sender, RoutedEventArgs e)
        {
            this.fontSizeBox.ItemsSource = Macros.FontSizes;
        }

        /// <summary>
        /// Closing the toolbar also closes any open picker and drops the reference, so no orphan
        /// picker window is left behind.
        /// </summary>
        private void CustomizePopup_Closed(object sender, EventArgs e)
        {
            if (sharedInstance.colorPickerWindow != null)
            {
                sharedInstance.colorPickerWindow.Close();
                sharedInstance.colorPickerWindow = null;
            }
        }

        /// <summary>
        /// The one toolbar reused by every ShowInPosition call. It is created lazily and never
        /// released.
        /// </summary>
        private static CustomizePopup sharedInstance;
        /// <summary>
        /// At most one picker window at a time; it is null when none is open.
        /// </summary>
        private PopupWindow colorPickerWindow;

        /// <summary>
        /// The order matters: AutoClose and opacity are reset first, then the attribute and the
        /// handler are bound. Map is stored before IsOpen, so picker placement can use it.
        /// </summary>
        public static void ShowInPosition(MindMap map, Point position, CustomAttribute.AttributeChangedEventHandler attributeChanged)
        {
            if (sharedInstance == null)
            {
                sharedInstance = new CustomizePopup();
            }

            sharedInstance.AutoClose = true;
            sharedInstance.Root.Opacity = 1;
            sharedInstance.CustomAttribute = CustomAttributeManager.ShareInstance().CustomAttribute;
            // Assignment replaces any previous handler, so only the latest caller receives
            // attribute changes.
            CustomAttributeManager.ShareInstance().AttributeChanged = attributeChanged;
            // Example: a position of (400, 300) gives a zero-size placement rectangle at (400,
            // 210), which lifts the toolbar 90 units above the point.
            position = new Point(position.X, position.Y - 90);
            sharedInstance.PlacementRectangle = new Rect(position, new Size());
            sharedInstance.Map = map;
            sharedInstance.IsOpen = true;
        }

        public static bool Close()
        {
            if (sharedInstance != null)
            {
                sharedInstance.IsOpen = false;
                // After setting IsOpen to false this normally returns false. It also returns false
                // when no toolbar was ever created.
                return sharedInstance.IsOpen;
            }

            return false;
        }

        /// <summary>
        /// Expected to be called on mouse moves. Inside the toolbar's box opacity is 1; outside, it
        /// falls off linearly with distance from the box edge. Example: a mouse 40 right of the
        /// right edge and 30 below the bottom gives x = 40, y = 30, distance 50, and opacity (100 -
        /// 50) / 100 = 0.5.
        /// </summary>
        public static void UpdateAlphaOpacity(Point mousePosition)
        {
            if (sharedInstance == null || !sharedInstance.IsOpen)
            {
                return;
            }

            if (!sharedInstance.AutoClose)
            {
                return;
            }

            // An active picker keeps the toolbar at its current opacity.
            if (sharedInstance.colorPickerWindow != null && !sharedInstance.colorPickerIsClosed)
            {
                return;
            }

            // The top-left is taken from the placement rectangle plus the popup offsets, not from
            // the rendered control.
            Point popupLeftTopPosition = new Point(sharedInstance.PlacementRectangle.Location.X + sharedInstance.HorizontalOffset, sharedInstance.PlacementRectangle.Location.Y + sharedInstance.VerticalOffset);
            // A fixed box size is used for hit-testing instead of the measured popup size.
            double width = 350;
            double height = 140;
            var rect = new Rect(popupLeftTopPosition, new Size(width, height));
            if (rect.Contains(mousePosition))
            {
                sharedInstance.Root.Opacity = 1;
                return;
            }
            double maxDistance = 100;//最大渐变距离
            // The inner Max gives the gap to the left edge, or 0. The outer Max takes the gap to
            // the right edge when it is larger, so x is 0 whenever the mouse is within the
            // horizontal span. y works the same way vertically.
            double x = Math.Max(Math.Max(rect.X - mousePosition.X, 0), mousePosition.X - rect.Right);
            double y = Math.Max(Math.Max(rect.Y - mousePosition.Y, 0), mousePosition.Y - rect.Bottom);
            var distance = Math.Sqrt(x * x + y * y);

            double opacity = 1;
            if (distance >= maxDistance)
            {
                opacity = 0;
            }
            else
            {
                // Linear falloff: 1 at the box edge, close to 0 near maxDistance.
                opacity = Math.Abs(maxDistance - distance) / maxDistance;
            }


            sharedInstance.Root.Opacity = opacity;
        }

        /// <summary>
        /// Builds a picker window for one colour role. Choosing or cancelling a colour closes it
        /// and clears the field. The window is placed at the mouse and clamped to the primary
        /// screen.
        /// </summary>
        private void popColorPickWindow(ColorType colorType)
        {
            AutoClose = false;//弹出颜色板时 CustomizePopup窗口不会消失
            //同时只能弹出一个颜色板
            if (colorPickerWindow != null)
            {
                // Any earlier picker is closed so that two never stay open together.
                colorPickerWindow.Close();
                colorPickerWindow = null;
            }

            var picker = SingleOpenHelper.CreateControl<ColorPicker>();
            colorPickerWindow = new PopupWindow
            {
                PopupElement = picker,
                AllowsTransparency = true,
                WindowStyle = WindowStyle.None,
                MinWidth = 0,
                MinHeight = 0,
                Title = "颜色选板"
            };

            // These two handlers keep colorPickerIsClosed in step with the window, which
            // UpdateAlphaOpacity reads.
            colorPickerWindow.Closed += (a, b) =>
            {
                colorPickerIsClosed = true;
            };
            colorPickerWindow.Activated += (a, b) =>
            {
                colorPickerIsClosed = false;
            };
            picker.SelectedColorChanged += (a, b) => {
                SolidColorBrush brush = picker.SelectedBrush;
                // The colour is stored as an ARGB string, both as the Selected value that the
                // swatch panels re-send and as the active colour.
                string hexColor = Utils.ColorBrushToARGBString(brush);//获取hexColor
                if (colorType == ColorType.Foreground)
                {
                    foreColorPreview.Background = brush;
                    CustomAttribute.SelectedForeground = hexColor;
                    CustomAttribute.SelectedForeground = hexColor;
                    CustomAttribute.ForegroundColor = hexColor;
                }
                else
                {
                    bgColorPreview.Background = brush;
                    CustomAttribute.SelectedBackground = hexColor;
                    CustomAttribute.SelectedBackground = hexColor;
                    CustomAttribute.BackgroundColor = hexColor;
                }

                // The field, not a captured local, is closed here, so the handler acts on
                // whichever picker is current.
                colorPickerWindow.Close();
                colorPickerWindow = null;
            };
            picker.Canceled += (a, b) =>
            {
                colorPickerWindow.Close();
                colorPickerWindow = null;
            };

            System.Windows.Window mapWindow = System.Windows.Window.GetWindow(Map);
            Point p = Mouse.GetPosition(mapWindow);
            double xWindow = p.X;
            double yWindow = p.Y;
            // Mouse coordinates relative to the window are turned into screen coordinates by
            // adding the window's Left and Top.
            double x = p.X + mapWindow.Left;
            double y = p.Y + mapWindow.Top;

            const int PopWidth = 250;
            const int PopHigh = 600;

            // Keeps a 250 by 600 window on the primary screen, with a 20-unit margin on the right.
            // Example: screen width 1920 and mouse x 1800 gives 2050 > 1920, so x becomes 1920 -
            // 250 - 20 = 1650.
            if (x + PopWidth > SystemParameters.PrimaryScreenWidth)
            {
                x = SystemParameters.PrimaryScreenWidth - PopWidth - 20;
            }

            if (y + PopHigh > SystemParameters.PrimaryScreenHeight)
            {
                y = SystemParameters.PrimaryScreenHeight - PopHigh;
            }

            // Converts back to window-relative coordinates, which Show takes together with the
            // owner window.
            xWindow = x - mapWindow.Left;
            yWindow = y - mapWindow.Top;
            Point p2 = new Point(xWindow, yWindow);
            colorPickerWindow.Show(mapWindow, p2);
        }

        /// <summary>
        /// When the font list closes, SetFocusEvent is published with true through the shared event
        /// aggregator.
        /// </summary>
        private void FontNameBox_DropDownClosed(object sender, EventArgs e)
        {
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SetFocusEvent>().Publish(true);
        }

        private void FontSizeBox_DropDownClosed(object sender, EventArgs e)
        {
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SetFocusEvent>().Publish(true);
        }

        #region Others

        /// <summary>
        /// Goes through the static Close, so it closes the shared instance and, through Closed, any
        /// picker.
        /// </summary>
        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        #endregion
    }
}
