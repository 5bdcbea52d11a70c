/*
 * Side-panel editor for a node's text appearance: font family, size and typeface, text, back and
 * border colours, and alignment. Assigning Font or Alignment from outside pushes values into the
 * combo boxes and toggle buttons through the Sync methods. User actions go the other way: they
 * change the shared FontInfo object or a colour field, then raise one of the
 * AppearanceAttributeChange events with this page as argument. Colour editing opens a ColorPicker
 * in a PopupWindow placed near the mouse, and the starting brush is staged in currentNodeColor so
 * the picker's Loaded handler can preselect it.
 */
using HandyControl.Controls;
using HandyControl.Tools;
using MindNetForWPF.Data;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MindNetForWPF.View.RightView
{
    /// <summary>
    /// FontStylePage.xaml 的交互逻辑
    /// </summary>
    public partial class FontStylePage : Grid
    {
        /// <summary>
        /// Brush handed from popColorPickWindow to Picker_Loaded; it is overwritten on every popup
        /// opening, so only the latest picker's starting colour is kept.
        /// </summary>
        private SolidColorBrush currentNodeColor;
        #region 设置属性字段及方法
        /// <summary>
        /// Holds the caller's FontInfo reference, so the selection handlers below modify the
        /// caller's object directly.
        /// </summary>
        private FontInfo _selectedFont;
        private SolidColorBrush _textColor;
        private SolidColorBrush _backColor;
        private SolidColorBrush _borderColor;
        private TextAlignment _alignment;
        /// <summary>
        /// The three Sync calls run in this order on purpose: SyncFontName resets the style box to
        /// its first entry, and SyncFontTypeface then moves it to the matching typeface.
        /// </summary>
        public FontInfo Font
        {
            get { return _selectedFont; }
            set
            {
                _selectedFont = value;
                SyncFontName();
                SyncFontSize();
                SyncFontTypeface();
            }
        }
        /// <summary>
        /// A null value falls back to black, and the swatch border's Background always mirrors the
        /// stored brush.
        /// </summary>
        public SolidColorBrush TextColor
        {
            get { return _textColor; }
            set
            {
                if (value != null) { _textColor = value; }
                else { _textColor = new SolidColorBrush(Colors.Black); }
                textColorBorder.Background = _textColor;
            }
        }
        /// <summary>
        /// A null value falls back to gray; the swatch is repainted on every assignment.
        /// </summary>
        public SolidColorBrush BorderColor
        {
            get { return _borderColor; }
            set
            {
                if (value != null) { _borderColor = value; }
                else { _borderColor = new SolidColorBrush(Colors.Gray); }
                borderColorBorder.Background = _borderColor;
            }
        }
        /// <summary>
        /// A null value falls back to white; the swatch is repainted on every assignment.
        /// </summary>
        public SolidColorBrush BackColor
        {
            get { return _backColor; }
            set
            {
                if (value != null) { _backColor = value; }
                else { _backColor = new SolidColorBrush(Colors.White); }
                backColorBorder.Background = _backColor;
            }
        }
        /// <summary>
        /// Setting this updates the toggle buttons but raises no event; only the button click
        /// handlers raise AligmentChanged.
        /// </summary>
        public TextAlignment Alignment
        {
            get { return _alignment; }
            set
            {
                _alignment = value;
                SyncTextAligment();
            }
        }
        public bool Enable { get; set; }
        private int[] _fontSizes;
        /// <summary>
        /// Used whenever _fontSizes is null, so assigning null to FontSizes restores this list.
        /// </summary>
        readonly int[] _defaultFontSizes = new int[] { 8, 9, 10, 11, 12, 14, 16, 18, 20, 22, 24, 26, 28, 36, 48, 72, 96 };
        /// <summary>
        /// 字体大小，DefaultFontSizes默认字体大小
        /// </summary>
        public int[] FontSizes { get => _fontSizes ?? _defaultFontSizes; set => _fontSizes = value; }
        #endregion
        /// <summary>
        /// The colour assignments go through the setters so the swatches are painted, which
        /// requires InitializeComponent to have created the named elements first.
        /// </summary>
        public FontStylePage()
        {
            InitializeComponent();
            TextColor = new SolidColorBrush(Colors.Black);
            BorderColor = new SolidColorBrush(Colors.Gray);
            BackColor = new SolidColorBrush(Colors.White);
            Loaded += FontStylePage_Loaded;
        }

        /// <summary>
        /// 开始加载字体大小列表
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FontStylePage_Loaded(object sender, RoutedEventArgs e)
        {
            // FontSizes is read only here, so replacing the array after the page has loaded does
            // not change the list.
            fontSizeBox.ItemsSource = FontSizes;
        }

        /// <summary>
        /// 修改界面字体，获取对话结点字体，设置赋值界面
        /// </summary>
        private void SyncFontName()
        {
            // With no font the first family is selected; a font with a null Family clears the
            // selection with -1.
            int index = 0;
            if (_selectedFont != null)
            {
                if (_selectedFont.Family == null) { index = -1; }
                else
                {
                    string source = _selectedFont.Family.Source;
                    bool find = false;
                    // Non-FontFamily items still advance index, so index stays equal to the item's
                    // position; e.g. a match on the third item breaks out with index 2.
                    foreach (var item in fontNameBox.Items)
                    {
                        if (item is FontFamily)
                        {
                            FontFamily family = item as FontFamily;
                            // A family matches either by Equals or by having the same Source
                            // string, so a separately created FontFamily for the same font is
                            // found.
                            if (family.Equals(_selectedFont.Family) || source.Equals(family.Source))
                            {
                                find = true; break;
                            }
                        }
                        index++;
                    }
                    // An unknown family falls back to the first entry rather than leaving the box
                    // empty.
                    if (!find) { index = 0; }
                }
            }
            fontNameBox.SelectedIndex = index;
            fontStyleBox.SelectedIndex = 0;
        }
        /// <summary>
        /// 修改界面字体大小，获取当前选中节点的字体大小，设置赋值字体大小界面
        /// </summary>
        private void SyncFontSize()
        {
            int index = 0;
            if (_selectedFont != null)
            {
                // Sizes are matched by comparing the integer's text with each item's text; e.g. 14
                // matches "14" at index 5 of the default list, while 13 finds nothing and falls
                // back to index 0, showing 8.
                int size = (int)_selectedFont.Size;
                // A size of zero clears the selection.
                if (size == 0) { index = -1; }
                else
                {
                    bool finded = false;
                    foreach (var item in fontSizeBox.Items)
                    {
                        if (size.ToString() == item.ToString())
                        {
                            finded = true;
                            break;
                        }
                        index++;
                    }
                    if (!finded)
                    {
                        index = 0;
                    }
                }
            }
            fontSizeBox.SelectedIndex = index;
        }
        /// <summary>
        /// 修改字体样式，获取节点的字体样式，设置赋值字体样式界面
        /// </summary>
        private void SyncFontTypeface()
        {
            // A null Typeface clears the selection with -1.
            int index = 0;
            if (_selectedFont.Typeface == null) { index = -1; }
            else
            {
                // Both sides go through FontInfo.TypefaceToString, so distinct FamilyTypeface
                // instances with the same string form count as a match.
                string source = FontInfo.TypefaceToString(_selectedFont.Typeface);
                foreach (var item in fontStyleBox.Items)
                {
                    if (source == FontInfo.TypefaceToString(item as FamilyTypeface))
                    {
                        break;
                    }
                    index++;
                }
            }
            fontStyleBox.SelectedIndex = index;

        }
        /// <summary>
        /// 修改节点对齐方式，将对齐方式加载至试图中
        /// </summary>
        private void SyncTextAligment()
        {
            switch (_alignment)
            {
                case TextAlignment.Left:
                    leftAligmentBtn.IsChecked = true;
                    rightAligmentBtn.IsChecked = false;
                    centerAligmentBtn.IsChecked = false;
                    break;
                case TextAlignment.Right:
                    leftAligmentBtn.IsChecked = false;
                    rightAligmentBtn.IsChecked = true;
                    centerAligmentBtn.IsChecked = false;
                    break;
                case TextAlignment.Center:
                    leftAligmentBtn.IsChecked = false;
                    rightAligmentBtn.IsChecked = false;
                    centerAligmentBtn.IsChecked = true;
                    break;
                // Any other alignment, such as Justify, leaves all three buttons unchecked.
                default:
                    leftAligmentBtn.IsChecked = false;
                    rightAligmentBtn.IsChecked = false;
                    centerAligmentBtn.IsChecked = false;
                    break;
            }
        }
        /// <summary>
        /// 当自定义配色，
        /// </summary>
        public event AppearanceAttributeChange TextColorChanged;
        /// <summary>
        /// Each event is raised after the page's value or Font has already been updated, so
        /// handlers can read the new value from the page they receive.
        /// </summary>
        public event AppearanceAttributeChange BackColorChanged;
        public event AppearanceAttributeChange BorderColorChanged;
        public event AppearanceAttributeChange AligmentChanged;
        public event AppearanceAttributeChange FontChanged;
        public event AppearanceAttributeChange FontSizeChanged;
        #region 单击颜色按钮获取当前选择颜色
        /// <summary>
        /// Each colour button passes its current brush so the picker opens on that colour and can
        /// tell an actual change from the initial one.
        /// </summary>
        private void textColorBtn_Click(object sender, RoutedEventArgs e)
        {
            FrameworkElement element = sender as FrameworkElement;
            popColorPickWindow(element, ColorPickType.Text, TextColor);
        }

        private void backColorBtn_Click(object sender, RoutedEventArgs e)
        {
            FrameworkElement element = sender as FrameworkElement;
            popColorPickWindow(element, ColorPickType.Back, BackColor);
        }
        private void borderColorBtn_Click(object sender, RoutedEventArgs e)
        {
            FrameworkElement element = sender as FrameworkElement;
            popColorPickWindow(element, ColorPickType.Border, BorderColor);
        }

        #endregion

        #region 弹出颜色选板获取目前颜色状态
        /// <summary>
        /// Builds the picker popup, wires its selection and cancel handlers, then shows it near the
        /// mouse; pickType decides which property and event a selection updates.
        /// </summary>
        private void popColorPickWindow(FrameworkElement element, ColorPickType pickType, SolidColorBrush defaultSelectedBrush)
        {
            var picker = SingleOpenHelper.CreateControl<ColorPicker>();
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
            picker.SelectedColorChanged += (s, args) =>
            {
                // 防止在打开窗体时重复设置颜色
                if ((defaultSelectedBrush != null) && (picker.SelectedBrush == defaultSelectedBrush))
                {
                    return;
                }
                switch (pickType)
                {
                    case ColorPickType.Text:
                        TextColor = picker.SelectedBrush;
                        TextColorChanged?.Invoke(this);
                        break;
                    case ColorPickType.Back:
                        BackColor = picker.SelectedBrush;
                        BackColorChanged?.Invoke(this);
                        break;
                    case ColorPickType.Border:
                        BorderColor = picker.SelectedBrush;
                        BorderColorChanged?.Invoke(this);
                        break;
                    default:
                        break;
                }
                // The popup closes after the first accepted selection, whatever the pick type.
                window.Close();
            };
            picker.Canceled += (s, args) => { window.Close(); };
            // Picker_Loaded reads currentNodeColor, which was set above for this opening.
            picker.Loaded += Picker_Loaded;
            // The mouse point is relative to the window; adding the window's Left and Top gives
            // screen coordinates, which are clamped so a 250 by 600 area fits on the primary
            // screen and then converted back. E.g. window Left 100, mouse X 1700, screen width
            // 1920: 1800 plus 250 exceeds 1920, so left2 becomes 1650 and left becomes 1550.
            var b = System.Windows.Window.GetWindow(this);
            var d = Mouse.GetPosition(b);
            var left = d.X;
            var top = d.Y;
            var left2 = d.X + b.Left;
            var top2 = d.Y + b.Top;
            if ((left2 + 250.0) > SystemParameters.PrimaryScreenWidth)
            {
                left2 = SystemParameters.PrimaryScreenWidth - 250 - 20;
            }
            if ((top2 + 600.0) > SystemParameters.PrimaryScreenHeight)
            {
                top2 = SystemParameters.PrimaryScreenHeight - 600;
            }
            left = left2 - b.Left;
            top = top2 - b.Top;
            var point = new Point(left, top);

            window.Show(b, point);

        }

        /// <summary>
        /// Preselects the staged brush once the picker exists, so it opens on the node's current
        /// colour.
        /// </summary>
        private void Picker_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is ColorPicker)
            {
                var s = sender as ColorPicker;
                s.SelectedBrush = currentNodeColor;
            }
        }
        #endregion
        #region 单击下拉框获取对应字体大小类型
        private void fontNameBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Mouse.Captured == null) return;//这样就可以防止鼠标在下拉框连续滚动带来的刷新问题
            // Without a Font nothing is changed, so selections made before a Font is assigned are
            // discarded.
            if (fontNameBox.SelectedIndex < 0 || Font == null) return;
            if (fontNameBox.SelectedItem is FontFamily)
            {
                FontFamily fontFamily = fontNameBox.SelectedItem as FontFamily;
                // Picking the family already in use raises no event.
                if (Font != null && Font.Family != null && Font.Family.Source.Equals(fontFamily.Source))
                    return;
                Font.Family = fontFamily;
                // The typeface is reset to the new family's first typeface; the style box itself
                // is not resynced here.
                Font.Typeface = fontFamily.FamilyTypefaces.First();
                FontChanged?.Invoke(this);
            }
        }

        private void fontSizeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Mouse.Captured == null) return;//这样就可以防止鼠标在下拉框连续滚动带来的刷新问题
            if (fontSizeBox.SelectedIndex < 0 || Font == null) return;
            if (_selectedFont == null) { GetCurrentFont(); }
            // Sizes are compared as text; TryParse leaves 0 when the item is not a valid short,
            // otherwise e.g. "72" becomes 72.
            string size = fontSizeBox.SelectedItem.ToString();
            if (Font.Size.ToString().Equals(size)) return;
            short s = 0;
            short.TryParse(size, out s);
            Font.Size = s;
            FontSizeChanged?.Invoke(this);
        }

        private void fontStyleBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Mouse.Captured == null) return;//这样就可以防止鼠标在下拉框连续滚动带来的刷新问题
            if (fontStyleBox.SelectedIndex < 0 || Font == null) return;
            if (fontStyleBox.SelectedItem is FamilyTypeface)
            {
                FamilyTypeface fontTypeface = fontStyleBox.SelectedItem as FamilyTypeface;
                // Reselecting the current typeface raises no event.
                if (Font.Typeface != null && Font.Typeface.Equals(fontTypeface)) return;
                Font.Typeface = fontTypeface;
                FontChanged?.Invoke(this);
            }
        }

        #endregion
        /// <summary>
        /// 获取当前字体
        /// </summary>
        private void GetCurrentFont()
        {
            // Builds a FontInfo from the current family and style selections only when none
            // exists; the size is not set here.
            if (_selectedFont != null) return;
            _selectedFont = new FontInfo();
            if (fontStyleBox.SelectedItem is FamilyTypeface)
            {
                FamilyTypeface fontTypeface = fontStyleBox.SelectedItem as FamilyTypeface;
                if (fontTypeface != null)
                    _selectedFont.Typeface = fontTypeface;
            }
            if (fontNameBox.SelectedItem is FontFamily)
            {
                FontFamily fontFamily = fontNameBox.SelectedItem as FontFamily;
                _selectedFont.Family = fontFamily;
            }
        }
        /// <summary>
        /// 设置节点文本左对齐事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void leftAligmentBtn_Click(object sender, RoutedEventArgs e)
        {
            // The click handlers write the field rather than Alignment, so SyncTextAligment does
            // not run and the buttons keep the states their clicks gave them.
            _alignment = TextAlignment.Left;
            AligmentChanged?.Invoke(this);
        }
        /// <summary>
        /// 设置节点文本中心对齐事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void centerAligmentBtn_Click(object sender, RoutedEventArgs e)
        {
            _alignment = TextAlignment.Center;
            AligmentChanged?.Invoke(this);
        }
        /// <summary>
        /// 设置节点文本右对齐事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void rightAligmentBtn_Click(object sender, RoutedEventArgs e)
        {
            _alignment = TextAlignment.Right;
            AligmentChanged?.Invoke(this);
        }

        /// <summary>
        /// The delegate passes the page itself, so subscribers read the changed values through its
        /// properties.
        /// </summary>
        public delegate void AppearanceAttributeChange(FontStylePage stylePage);
    }
}
